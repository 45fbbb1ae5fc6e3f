/*
 * Contract for a startup mode that StartUpMain selects and starts.
 */
namespace StartUpSwitcher
{
    internal interface IMode
    {
        void Start();
    }
}
