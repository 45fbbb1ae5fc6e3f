/*
 * Defines a contract whose implementers must provide a parameterless Start method.
 */
namespace CyteTra
{
    interface IMode
    {
        void Start();
    }
}
