/*
 * Runs the unit's normal operating loop. It loads device, macro, log and operation settings,
 * starts a settings helper process, a link-LED poller and a command server, then takes events from
 * one blocking queue forever. Events arrive from GPIO edges, from network commands and from timer
 * callbacks. Each event goes to the current state function, which returns the state for the next
 * event: StateNormalAction runs sensor macros and watches the init button, and
 * StateInitWebAccountAction handles the long press. Sensor macros run on pool threads with one
 * CancellationTokenSource per input port, so a new event on a port cancels that port's earlier
 * run.
 */
using CameraController;
using PiLib.Accessor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
namespace CyteTra
{
    internal class NormalMode : IMode
    {
        /// <summary>
        /// I2Cデバイスアクセサ
        /// </summary>
        private I2CDeviceAccessor i2cDev;
        /// <summary>
        /// GPIOエッジコントローラ
        /// </summary>
        private IGpio edgeController;
        /// <summary>
        /// Ports 0 to 3 are sensor inputs and port 4 is the init-account button, as mapped by
        /// GetPortType. This value also sizes the per-port cancellation array.
        /// </summary>
        private static readonly int inputPortMax = 4;
        private byte[] GpioInputPortList = { 17, 27, 22, 10, 9 };
        private byte[] GpioOutputPortList = { 11, 5, 6, 13, 19, 20 };
        /// <summary>
        /// コンフィグファイルパスへのパス
        /// </summary>
        private ConfigFile configFiles;
        /// <summary>
        /// オペレーション設定
        /// </summary>
        private Operation operation;
        /// <summary>
        /// デバイスログ
        /// </summary>
        private List<ConnectionLog> deviceLog;
        /// <summary>
        /// センサログ
        /// </summary>
        private List<EventLog> sensorLog;
        /// <summary>
        /// 設定サーバーのプロセス
        /// </summary>
        private Process settingServer;
        /// <summary>
        /// センサアクション設定
        /// </summary>
        private Dictionary<string, Macro> sensorList;
        /// <summary>
        /// デバイスコントローラ
        /// </summary>
        private Dictionary<string, DeviceController> deviceControllers;

        /// <summary>
        /// The single queue that the loop in Start drains. GPIO, network and timer callbacks add to
        /// it from other threads, which BlockingCollection allows.
        /// </summary>
        private BlockingCollection<EventData> eventList;
        /// <summary>
        /// One slot per sensor port, indexed by portNo. A slot stays null until its port's first
        /// macro runs, so the first Cancel on it throws and AddActionEvent swallows the exception.
        /// </summary>
        private CancellationTokenSource[] cancellationToken = new CancellationTokenSource[inputPortMax];
        private Mutex eventMutex;
        private System.Timers.Timer connectionErrorTimer;
        private System.Timers.Timer initializeWebAccountTimer;
        private System.Timers.Timer blinkingLedTimer;
        private bool blinkingLedState = false;
        private readonly string unusedDeviceId = "unused";
        private readonly string delayDeviceId = "delay";
        private readonly int cmdServerPortNum = 24692;
        /// <summary>
        /// Only stores the dependencies and builds the GPIO controller; nothing is loaded or
        /// started until Start runs.
        /// </summary>
        public NormalMode(ConfigFile configFile, ref I2CDeviceAccessor i2c) : base()
        {
            configFiles = configFile;
            i2cDev = i2c;
            edgeController = new GpioPiport(GpioInputPortList, GpioOutputPortList);
        }
        private void AddDeviceLog(DeviceController device, int errorNo)
        {
            // Locking deviceLog keeps concurrent macro tasks from interleaving, so the list and
            // the saved file stay consistent.
            lock (deviceLog)
            {
                // Codes from 200 to 399 count as success. Any other code, such as 404 or 500,
                // turns the error LED on and restarts the 10 s one-shot timer, so the LED goes off
                // 10 s after the latest error.
                if (errorNo < 200 || errorNo >= 400)
                {
                    connectionErrorTimer?.Stop();
                    SetConnectionErrorLed(1);
                    connectionErrorTimer?.Start();
                }
                ConnectionLog.AddLogList(ref deviceLog, device.UnitId, device.Name, errorNo);
                ConnectionLog.SaveLogFile(configFiles.DeviceLog, ref deviceLog);
            }
        }
        private void AddSensorLog(int port, EventLog.EventType type)
        {
            // The same locking rule applies to sensor log entries, which come from both GPIO and
            // network callbacks.
            lock (sensorLog)
            {
                EventLog.AddLogList(ref sensorLog, port, type);
                EventLog.SaveLogFile(configFiles.SensorsLog, ref sensorLog);
            }
        }
        private PortType GetPortType(int portNo)
        {
            PortType ret = PortType.InvalidType;

            // Any port below inputPortMax is a sensor port, inputPortMax itself is the init
            // button, and every other port is InvalidType, which the edge handler ignores.
            if (portNo < inputPortMax)
            {
                ret = PortType.SensorActionPort;
            }
            else if (portNo == inputPortMax)
            {
                ret = PortType.InitializeWebAccountPort;
            }
            return ret;
        }
        public void AddActionEvent(EventData ev, bool force, bool enableEventLog)
        {
            // ev.data holds the macro key as a string. A key missing from sensorList throws
            // KeyNotFoundException at the isEmpty check below.
            string sensorName = (string)ev.data;
            if (enableEventLog)
            {
                if (ev.state == ReceiveCommand.PortState.falling)
                {
                    // Log entries are 1-based, so portNo 0 is logged as port 1.
                    AddSensorLog(ev.portNo + 1, EventLog.EventType.InputPortFallingEdge);
                }
                else
                {
                    AddSensorLog(ev.portNo + 1, EventLog.EventType.InputPortRisingEdge);
                }
            }
            else
            {
                Console.WriteLine($"Exec port{ev.portNo + 1}:{ev.state}(No EventLog)");
            }
            if (sensorList[sensorName].isEmpty)
            {
                Console.WriteLine("Sensor" + sensorName + ":Empty");
            }
            else if (eventMutex?.WaitOne(0) ?? true)
            {
                try
                {
                    // Cancelling stops any macro still running for this port. A null slot or an
                    // already disposed source throws here, and the catch swallows it.
                    cancellationToken[ev.portNo].Cancel();
                    Console.WriteLine($"Cancel port{ev.portNo + 1} task");
                }
                catch (Exception)
                {
                }
                // The earlier run is cancelled even when the new event is not queued afterwards.
                if (force)
                {
                    eventList?.TryAdd(ev);
                }
                else
                {
                    // Without force, an event is queued only while the queue is empty, so at most
                    // one event waits behind the one being handled.
                    if (eventList.Count < 1)
                    {
                        eventList?.TryAdd(ev);
                    }
                }
                if (eventList.Count >= 2)
                {
                    Console.WriteLine($"Drop {ev.Name}:eventList[{eventList.Count}]");
                }
                eventMutex?.ReleaseMutex();
            }
            else
            {
                Console.WriteLine($"Drop {ev.Name}:Locked Mutex");
            }
        }
        public void StartSettingServer()
        {
            Assembly myAssembly = Assembly.GetEntryAssembly();
            string myFilePath = myAssembly.Location;
            // Cuts the path at its last directory separator to drop the file name, for example
            // /app/CyteTra.dll becomes /app.
            myFilePath = myFilePath.Substring(0, myFilePath.LastIndexOf(Path.DirectorySeparatorChar));

            settingServer = new Process();

            settingServer.StartInfo.FileName = myFilePath + $"{Path.DirectorySeparatorChar}" + "SettingUnitConfig.exe";
            settingServer.StartInfo.Arguments = configFiles.ConfigFilePath;
            settingServer.StartInfo.CreateNoWindow = true;
            settingServer.StartInfo.UseShellExecute = false;
            // The process handle is stored in settingServer, and this code does not wait for it.
            settingServer.Start();
        }
        /// <summary>
        /// Runs the link-state script once per second and mirrors the result on GPIO 20: output
        /// starting with "yes" turns it on, anything else turns it off. The loop ends only when a
        /// call throws, and the method then returns 0.
        /// </summary>
        public async Task<int> LinkLedTask(string devName)
        {
            try
            {
                Console.WriteLine("Start LinkLedTask");
                int linkLed = 20; // GPIO_20;
                while (true)
                {
                    string result = StartUpApp.ExecCommand("/bin/sh", "/opt/piLab/cmd/getLinkState.sh " + devName);
                    if (result.StartsWith("yes") == true)
                    {
                        PiGpioHelper.SetValue(linkLed, 1);
                    }
                    else
                    {
                        PiGpioHelper.SetValue(linkLed, 0);
                    }
                    await Task.Delay(1000);
                }
            }
            catch
            {
                // なにもしない
            }
            return 0;
        }
        public void Start()
        {
            // Error消去
            PiGpioHelper.SetValue(StartUpApp.errorLedPortNo, 0);

            StartSettingServer();

            NetworkInfo ni = new NetworkInfo("eth0", configFiles.Interfaces, configFiles.WebPort);
            // Stores the DNS state in a static flag on ExecHttpCommand before the command server
            // starts.
            ExecHttpCommand.isEnableDnsServer = ni.isDnsServerEnable();
            Console.WriteLine($"DNS:{ExecHttpCommand.isEnableDnsServer}");

            // The task is not awaited. Because LinkLedTask has no await before its first script
            // call, that first poll runs synchronously on this thread before startup continues.
            Task t = LinkLedTask("eth0");

            // The using blocks tie the timers and the queue to the event loop. eventList is
            // assigned in the same expression, so the handlers and timers that post to it use this
            // queue.
            using (connectionErrorTimer = new System.Timers.Timer())
            using (initializeWebAccountTimer = new System.Timers.Timer())
            using (blinkingLedTimer = new System.Timers.Timer())
            using (BlockingCollection<EventData> blockingCollection = eventList = new BlockingCollection<EventData>())
            {
                // 各デバイスに対する機器IDの設定(画面上の並びに対する中身)
                // config.xmlのDeviceSettingから必要なデバイスのみ作成
                Dictionary<string, Device> devList = Device.CreateDeviceDictionary(configFiles.DeviceSetting, 64);

                //  各センサーに対するアクション（画面上の並びに対する中身)
                sensorList = Macro.CreateMacroDictionary(configFiles.SensorSetting, 8);

                // Controllers are keyed by UnitId text, the same keys FixDevice steps look up
                // through MacroAction.Number. The sensor dictionary built above holds eight
                // macros, keys "1" to "8", one for each edge of each of the four sensor ports.
                deviceControllers = new Dictionary<string, DeviceController>();
                foreach (var devIdList in devList)
                {
                    // Looks each device up again by its UnitId text, so devList keys must equal
                    // those strings. A mismatch throws KeyNotFoundException and aborts Start.
                    DeviceController dev = devList[devIdList.Value.UnitId.ToString()].CreateDeviceController();
                    deviceControllers.Add(devIdList.Value.UnitId.ToString(), dev);
                }
                // Adds a controller under the unusedDeviceId key; Add throws if a device already
                // uses that key.
                deviceControllers.Add(unusedDeviceId, new DeviceController("", "", "", "80",0));

                deviceLog = ConnectionLog.CreateLogList(configFiles.DeviceLog);
                sensorLog = EventLog.CreateLogList(configFiles.SensorsLog);
                operation = Operation.LoadConfigFile(configFiles.OperationSetting);

                // One-shot 10 s timer. AddDeviceLog restarts it on each error, and its handler
                // turns the error LED off.
                connectionErrorTimer.AutoReset = false;
                connectionErrorTimer.Interval = 10000;

                connectionErrorTimer.Elapsed += new ElapsedEventHandler(ConnectionErrorTimeoutHandler);

                initializeWebAccountTimer.AutoReset = false;// 一度きり発生
                initializeWebAccountTimer.Interval = 15000;// 15秒後浮かす

                // When the timer fires, its handler posts EventWaitReleased, which each state
                // reads as the button having been held for another 15 s.
                initializeWebAccountTimer.Elapsed += new ElapsedEventHandler(InitWebAccountTimeoutHandler);

                // A non-repeating 500 ms timer that its own handler restarts after each toggle,
                // giving one on/off cycle per second.
                blinkingLedTimer.AutoReset = false;
                blinkingLedTimer.Interval = 500;

                blinkingLedTimer.Elapsed += new ElapsedEventHandler(BlinkingLedTimeoutHandler);

                // ポートの遷移検知イベントを設定
                // GPIO用の設定
                edgeController.SetDelegate(GpioEdgeEventHandler);

                edgeController.EnableChatteringRemoval(true);
                Console.WriteLine("Wait for 5Sec");
                Thread.Sleep(5000);
                edgeController.GpioArrayMain();// ここから遷移検知

                Console.WriteLine("Start to Scan Gpio");

                ReceiveCommand portAction = new ReceiveCommand();
                portAction.SetPortActionDelegate(PortActionHandler);

                // The returned task is not awaited; the server keeps running while this thread
                // stays in the event loop.
                Task<int> initTask = portAction.StartCommandServer(cmdServerPortNum);

                // CalledSM holds the current state, and each handler returns the state to use for
                // the next event.
                ActionHandler CalledSM = StateNormalAction;

                Console.WriteLine("Start Event Loop");
                while (true)
                {
                    // The 1 s timeout only keeps the loop turning; an empty queue does nothing.
                    if (blockingCollection.TryTake(out EventData eventData, 1000))
                    {
                        try
                        {
                            // If the mutex can't be taken at once, the event already taken from
                            // the queue is discarded, not put back.
                            if (eventMutex?.WaitOne(0) ?? true)
                            {
                                ActionHandler executedSM = CalledSM?.Invoke(eventData);

                                // Delegate equality compares target and method, so only a real
                                // state change is printed.
                                if (executedSM != CalledSM)
                                {
                                    Console.WriteLine(CalledSM.Method.Name + " -> " + executedSM.Method.Name);
                                    CalledSM = executedSM;
                                }

                                eventMutex?.ReleaseMutex();
                            }
                        }
                        catch (Exception e)
                        {
                            eventMutex?.ReleaseMutex();
                            Console.WriteLine(e);
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ポートイベントハンドラ
        /// </summary>
        /// <param name="portEv">
        /// ポートイベントデータへの参照
        /// </param>
        /// 
        private void GpioEdgeEventHandler(GpioStaticParam.GpioEvent portEv)
        {
            Console.WriteLine($"port:{portEv.port} - state:{portEv.State}");
            PortType portType = GetPortType(portEv.port);
            EventData eventItem = new EventData();

            switch (portType)
            {
                case PortType.SensorActionPort:
                    // With sensors disabled in the operation settings, edges on sensor ports are
                    // ignored entirely and not logged.
                    if (operation.isEnableSensor)
                    {
                        eventItem.Name = EventName.EventSensorAction;
                        eventItem.portNo = portEv.port;
                        if (GpioStaticParam.GpioState.FallingEdge == portEv.State)
                        {
                            // A falling edge selects macro portNo*2+1 and a rising edge
                            // portNo*2+2. Port 0 gives "1" and "2"; port 3 gives "7" and "8".
                            eventItem.data = (portEv.port * 2 + 1).ToString();
                            eventItem.state = ReceiveCommand.PortState.falling;
                        }
                        else
                        {
                            eventItem.data = (portEv.port * 2 + 2).ToString();
                            eventItem.state = ReceiveCommand.PortState.rising;
                        }
                        AddActionEvent(eventItem, false, true);
                    }
                    break;

                case PortType.InitializeWebAccountPort:
                    if (GpioStaticParam.GpioState.FallingEdge == portEv.State)
                    {
                        eventItem.Name = EventName.EventPushInitButton;
                    }
                    else
                    {
                        eventItem.Name = EventName.EventReleaseInitButton;
                    }
                    // Button events skip AddActionEvent, so they bypass the macro check, the port
                    // cancellation and the empty-queue rule.
                    eventList?.TryAdd(eventItem);
                    break;

                case PortType.SystemRebootPort:
                    if (GpioStaticParam.GpioState.FallingEdge == portEv.State)
                    {
                        Console.WriteLine("SystemRebootPort is Active!\nRestart Apps.");
                        StartUpApp.ExecCommand("/usr/bin/touch", "/opt/piLab/reboot.txt");
                        Environment.Exit(0);
                    }
                    break;
                default:
                    break;
            }
        }
        private void ConnectionErrorTimeoutHandler(object sender, ElapsedEventArgs e)
        {
            SetConnectionErrorLed(0);
        }
        private void InitWebAccountTimeoutHandler(object sender, ElapsedEventArgs e)
        {
            // Runs 15 s after the timer was last started; the state handler then checks whether
            // the button is still held.
            Console.WriteLine("Press InitWebAccountBtn for 15 sec.");
            EventData eventItem = new EventData();
            eventItem.Name = EventName.EventWaitReleased;
            eventList?.TryAdd(eventItem);
        }
        private void BlinkingLedTimeoutHandler(object sender, ElapsedEventArgs e)
        {
            // Toggles the LED and re-arms the timer, so blinking goes on until
            // BlinkingLedTimerStop stops it.
            if(blinkingLedState)
            {
                PiGpioHelper.SetValue(StartUpApp.errorLedPortNo, 0);
                blinkingLedState = false;
            }
            else
            {
                PiGpioHelper.SetValue(StartUpApp.errorLedPortNo, 1);
                blinkingLedState = true;
            }
            blinkingLedTimer.Start();
        }
        private void BlinkingLedTimerStart()
        {
            // Starts with the LED on, so the first visible change comes 500 ms later.
            PiGpioHelper.SetValue(StartUpApp.errorLedPortNo, 1);
            blinkingLedState = true;
            blinkingLedTimer.AutoReset = false;
            blinkingLedTimer.Interval = 500;
            blinkingLedTimer.Start();
        }
        private void BlinkingLedTimerStop()
        {
            blinkingLedTimer.Stop();
            blinkingLedState = false;
            // Always ends with the LED off, whatever the blink phase was.
            PiGpioHelper.SetValue(StartUpApp.errorLedPortNo, 0);
        }
        private void SetConnectionErrorLed(int state)
        {
            // This is the same pin the blinking uses, so the connection-error LED and the blink
            // can overwrite each other's state.
            PiGpioHelper.SetValue(StartUpApp.errorLedPortNo, state);
        }
        private void PortActionHandler(ReceiveCommand.CmdType cmdType, int portNo, ReceiveCommand.PortState state)
        {
            Console.WriteLine($"{cmdType} port{portNo} : {state}");

            switch (cmdType)
            {
                case ReceiveCommand.CmdType.inportAction:
                case ReceiveCommand.CmdType.inportActionAndLog:
                    // センサーアクションPort
                    if (portNo < 1 || portNo > inputPortMax)
                    {
                        Console.WriteLine($"Drop port{portNo}:out of range");
                        break;
                    }
                    EventData eventData = new EventData();
                    eventData.Name = EventName.EventSensorAction;
                    eventData.portNo = portNo - 1;// Client側はState.port-1で来る。
                    // Network on and off map to falling and rising, so remote commands pick the
                    // same macros as GPIO edges. For example port 1 on gives portNo 0 and macro
                    // "1", and off gives "2".
                    if (ReceiveCommand.PortState.on == state)
                    {
                        eventData.data = (eventData.portNo * 2 + 1).ToString();
                        eventData.state = ReceiveCommand.PortState.falling;
                    }
                    else if (state == ReceiveCommand.PortState.off)
                    {
                        eventData.data = (eventData.portNo * 2 + 2).ToString();
                        eventData.state = ReceiveCommand.PortState.rising;
                    }
                    else
                    {
                        Console.WriteLine($"Drop port{portNo}:{state}");
                        break;
                    }
                    // Only inportActionAndLog writes to the sensor log; plain inportAction just
                    // prints.
                    AddActionEvent(eventData, false, cmdType == ReceiveCommand.CmdType.inportActionAndLog);
                    break;

                // Output-port reports are only logged, with portNo as received and not shifted by
                // one. On maps to OutputPortClose, off maps to OutputPortOpen, and any other state
                // logs nothing.
                case ReceiveCommand.CmdType.outportLog:
                    if (ReceiveCommand.PortState.on == state)
                    {
                        AddSensorLog(portNo, EventLog.EventType.OutputPortClose);
                    }
                    else if (state == ReceiveCommand.PortState.off)
                    {
                        AddSensorLog(portNo, EventLog.EventType.OutputPortOpen);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// A state is a function that handles one event and returns the state for the next event,
        /// either itself or another state.
        /// </summary>
        private delegate ActionHandler ActionHandler(EventData ev);
        private ActionHandler StateNormalAction(EventData ev)
        {
            ActionHandler ret = StateNormalAction;

            switch (ev.Name)
            {
                case EventName.EventSensorAction:
                    {
                        string sensorName = (string)ev.data;
                        // Starts the macro on a pool thread and returns at once, so the loop can
                        // take the next event.
                        execSensorAction(sensorList[sensorName], ev.portNo);
                    }
                    break;
                case EventName.EventPushInitButton:
                    // Pressing the init button arms the 15 s timer. Releasing it before the timer
                    // fires stops the timer, and nothing else happens.
                    initializeWebAccountTimer.Start();
                    break;
                case EventName.EventReleaseInitButton:
                    initializeWebAccountTimer.Stop();
                    break;
                case EventName.EventWaitReleased:
                    // 押しっぱなしで15Secになった場合
                    if (PiGpioHelper.GetValue(GpioInputPortList[inputPortMax]) == 0)
                    {
                        ret = StateInitWebAccountAction;
                        initializeWebAccountTimer.Start();
                        BlinkingLedTimerStart();
                    }
                    break;
                default:

                    break;
            }
            return ret;
        }
        private ActionHandler StateInitWebAccountAction(EventData ev)
        {
            ActionHandler ret = StateInitWebAccountAction;

            switch (ev.Name)
            {
                // A second timeout means the button was held past 30 s in total, which cancels the
                // reset without running it.
                case EventName.EventWaitReleased:
                    // 押しっぱなしで30Secになった場合
                    initializeWebAccountTimer.Stop();
                    BlinkingLedTimerStop();
                    Console.WriteLine("timeout(pressed for more than 30 sec)");
                    ret = StateNormalAction;
                    break;

                // A release between 15 s and 30 s runs the account initialisation script and
                // returns to the normal state.
                case EventName.EventReleaseInitButton:
                    BlinkingLedTimerStop();
                    initializeWebAccountTimer.Stop();
                    Console.WriteLine("exec init web account");
                    StartUpApp.ExecCommand("/bin/sh", "/opt/piLab/cmd/initializeWebAccount.sh");
                    ret = StateNormalAction;
                    break;
                default:

                    break;
            }
            return ret;
        }

        private enum PortType
        {
            InvalidType = -1,
            SensorActionPort = 0,
            OtherCommandPort,
            InitializeWebAccountPort,
            SystemRebootPort,
        }
        private void execSensorAction(Macro sensorInfo,int id)
        {
            // Puts a new source in the port's slot. The earlier run disposes its own source in its
            // finally block, and AddActionEvent cancels through this slot.
            cancellationToken[id] = new CancellationTokenSource();
            Console.WriteLine("Sensor" + sensorInfo.MacroId + ":Exec");

            Task taskExecSensorAction = Task.Run(() =>
            {
                execSensorActionTask(sensorInfo, cancellationToken[id]);
            }, cancellationToken[id].Token);
        }
        private void execSensorActionTask(Macro sensorInfo, CancellationTokenSource cancellationToken)
        {
            DeviceController deviceController = null;
            CancellationToken token = cancellationToken.Token;
            try
            {
                foreach (var cmd in sensorInfo.ActionList)
                {
                    // Checked before each step and during waits, so a cancel takes effect between
                    // device commands, not inside one.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        switch (cmd.Value.Action)
                        {
                            case MacroAction.ActionType.Wait:
                                Int32 waitSec = Int32.Parse(cmd.Value.CommandValue);
                                Int32 waitCount = 0;
                                Console.WriteLine($"Macro({cmd.Value.Action}):{waitSec}sec");
                                // Waits in 1 s steps so a cancel is seen within a second; for
                                // example "3" sleeps three times.
                                while (waitCount < waitSec)
                                {
                                    token.ThrowIfCancellationRequested();
                                    System.Threading.Thread.Sleep(1000);
                                    waitCount++;
                                }
                                break;
                            case MacroAction.ActionType.FixDevice:
                                // Number is the device number string; a value missing from
                                // deviceControllers throws KeyNotFoundException. The inner catch
                                // prints it and the macro goes on to the next action.
                                deviceController = deviceControllers[cmd.Value.Number];
                                ExecCommand(deviceController, cmd.Value.CommandValue);
                                break;
                            default:
                                break;
                        }
                    }
                    catch (AggregateException e)
                    {
                        // Each inner exception is logged against the controller of the current
                        // step.
                        foreach (var v in e.InnerExceptions)
                        {
                            ConnectionException ce = (ConnectionException)v;
                            AddDeviceLog(deviceController, (int)ce.Type);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other failure, such as an unknown device key, is printed, and the
                        // macro continues with its next step.
                        Console.WriteLine("Sensor" + sensorInfo.MacroId + ":" + e.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Sensor" + sensorInfo.MacroId + ":Cancell");
            }
            catch (Exception e)
            {
                Console.WriteLine("execSensorActionTask" + System.Environment.NewLine + e.ToString());
            }
            finally
            {
                // After this Dispose, a Cancel on this source from AddActionEvent throws
                // ObjectDisposedException, which that method swallows.
                cancellationToken.Dispose();
            }
            Console.WriteLine("Sensor" + sensorInfo.MacroId + ":End");
        }
        private void ExecCommand(DeviceController deviceController, string command)
        {
            int errorCount = 0;
            HttpStatusCode retCode;
            string responceFromServer;

            // Retries only when the device answers OK with an EXCLUSION_CONTROL_ERROR body,
            // logging DeviceBusy for each such reply. Any other status, or an OK without that
            // text, ends the loop. With retryCount 3, four busy replies raise errorCount to 4 and
            // end the loop.
            do
            {
                retCode = deviceController.ExecCommand(command, out responceFromServer);
                if (retCode == HttpStatusCode.OK)
                {
                    if (responceFromServer.Contains("EXCLUSION_CONTROL_ERROR"))
                    {
                        // リトライする
                        errorCount++;
                        AddDeviceLog(deviceController, (int)ConnectionLog.ErrorType.DeviceBusy);
                    }
                    else
                    {
                        // コマンド成功した。
                        break;
                    }
                }
                else
                {   // OK以外 Timeout等
                    // リトライなし
                    break;
                }
            } while (errorCount <= operation.retryCount) ;

            // errorCount still within retryCount means the last reply ended the loop, so its
            // status is logged; for example success on the second try logs 200. Otherwise the
            // retries ran out and DeviceBusy is logged once more.
            if (errorCount <= operation.retryCount)
            {
                AddDeviceLog(deviceController, (int)retCode);
            }
            else
            {
                AddDeviceLog(deviceController, (int)ConnectionLog.ErrorType.DeviceBusy);
            }
        }
    }
}
