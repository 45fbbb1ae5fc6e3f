/*
 * Runs the controller's normal operating mode: the key matrix, joystick, timers, a camera-change
 * command server and a background macro task all post EventData items into one blocking queue, and
 * Start drains that queue on a single loop. Each item goes to the current state handler, an
 * ActionHandler that does the work and returns the handler for the next event, so state changes
 * are just returned delegates. After every event the current DisplayHandler redraws the display
 * from the shared message strings, and the command server is told whether the state is busy.
 * Camera, device and Aileun actions go out as HTTP tasks that are waited on and guarded by the
 * named PtzMutex. Their results are written to per-unit connection logs and shown as a status
 * message that a timer later clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using PiLib.Accessor;
using CameraController;
using System.Timers;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace StartUpSwitcher
{
	/// <summary>
	/// The mode's state lives in these fields and is changed mostly by the state handlers on
	/// Start's loop thread; timer callbacks, device delegates and the macro task read a few fields
	/// and post events.
	/// </summary>
	class NormalMode : IMode
	{
		//  
		//* クラス変数宣言
		//  
		private readonly int cmdServerPortNum = 24692; // 脱着検知サーバとの通信用(TCPサーバの待受けポート番号：24692)
		private ACM1602NI_drv dispDrv;
		private Joystick adDevice;
		private KeyMatrix keyMap;
		private ProductInfo product;
		private ConfigFile configFiles;
		private Messages langMessage;
		private UnitSetting unitSetting;
		/// <summary>
		/// Loaded in Start before joystick sampling begins; JoystickEventHandler scales each axis
		/// by these percentages.
		/// </summary>
		private Sensitivity sensitivity;
		/// <summary>
		/// Keyed by the unit number as a decimal string, e.g. "3"; every lookup in this class
		/// builds the key with number.ToString().
		/// </summary>
		private Dictionary<string, Camera> cameraList = null;
		/// <summary>
		/// Filled only when the C00 macro option is set in the config; otherwise it stays null, and
		/// only the macro task reads it.
		/// </summary>
		private Dictionary<string, CameraController.Device> deviceList = null;
		/// <summary>
		/// Macros by id; StateNormalAction only ever looks up key "0".
		/// </summary>
		private Dictionary<string, Macro> c00List = null;
		/// <summary>
		/// Cancellation source for the running C00 macro: replaced per macro in ExecMacroCommand,
		/// cancelled by Clear in StateCustom00Action, and disposed and nulled when EventFinishMacro
		/// arrives.
		/// </summary>
		private CancellationTokenSource cancellationToken = null;
		/// <summary>
		/// Controller for the selected camera, rebuilt by SetStartupCamera and SelectCamera; it
		/// receives focus, preset and PTZ commands and most custom commands.
		/// </summary>
		private ICameraController selectedCamera = null;
		/// <summary>
		/// Full path of the file holding the selected camera number; it is written on each camera
		/// change and read back in Start, so the selection survives a restart.
		/// </summary>
		private readonly string selectedCameraFile;
		/// <summary>
		/// Last pan, tilt and zoom speeds sent to the camera; only the first three entries are
		/// used, and all three at zero means the head is stopped (isPtzAllStop).
		/// </summary>
		private int[] curPtzSpeed = new int[4] { 0, 0, 0, 0 };
		/// <summary>
		/// Set only when the selected camera has an enabled interlock entry; null otherwise, which
		/// makes AileunCustomCommand do nothing.
		/// </summary>
		private AileunController selectedAileun = null;
		private Dictionary<string, Aileun> aileunList = null;
		private Dictionary<string, Interlocking> interlockList = null;
		private Dictionary<string, CustomCommand> customCommandList = null;
		private Dictionary<string, CameraGroup> groupList = null;
		/// <summary>
		/// Connection logs per unit kind; each is locked while written because the macro task and
		/// the loop thread can both append.
		/// </summary>
		private List<ConnectionLog> cameraLog;
		private List<ConnectionLog> deviceLog;
		private List<ConnectionLog> aileunLog;
		/// <summary>
		/// Child process started by StartSettingServer; it is not waited on or stopped here.
		/// </summary>
		private Process settingServer;
		/// <summary>
		/// Screens still to show for custom 91 or 92; StateCustom9xAction and StateNetInfoAction
		/// take them from the front one at a time.
		/// </summary>
		private List<DisplayText> unitInfoList;
		private DisplayText curUnitInfoText;
		/// <summary>
		/// Display text parts: statusMessage and actionMessage are cleared when their timers fire,
		/// numberMessage holds the typed two-digit number, and passwordMessage is the first line of
		/// the password screen.
		/// </summary>
		private string statusMessage = "";
		private string actionMessage = "";
		private string numberMessage = "";
		private string passwordMessage = "";
		/// <summary>
		/// One-based camera number; it is also the unit number written to the camera log.
		/// </summary>
		private int selectedCameraNumber = 1;
		/// <summary>
		/// The array is indexed by the raw key id from the key matrix. Position matters: entry 0 is
		/// key 1, entry 7 is key 0, and ids 12 and 13 map to EventInvalid. KeyEventHandler drops
		/// the multi-key ids from 100 on, which this mode has no use for.
		/// </summary>
		private readonly EventName[] keyEventConverter =
		{
			EventName.KeyEvent1,			// 0
			EventName.KeyEvent4,			// 1
			EventName.KeyEvent7,			// 2
			EventName.KeyEventAutoFocus,	// 3
			EventName.KeyEvent2,			// 4
			EventName.KeyEvent5,			// 5
			EventName.KeyEvent8,			// 6
			EventName.KeyEvent0,			// 7
			EventName.KeyEvent3,			// 8
			EventName.KeyEvent6,			// 9
			EventName.KeyEvent9,			// 10
			EventName.KeyEventClear,		// 11
			EventName.EventInvalid,			// 12
			EventName.EventInvalid,			// 13
			EventName.KeyEventCustom,		// 14
			EventName.KeyEventCamera,		// 15
			EventName.KeyEventPresetMove,	// 16
			EventName.KeyEventPresetSet,	// 17
			EventName.KeyEventFocusFar,		// 18
			EventName.KeyEventFocusNear		// 19
		};

		/// <summary>
		/// Redraws the display after each event; states swap it to the password, waiting or
		/// unit-info screens and back to DrawDisplay.
		/// </summary>
		private DisplayHandler curDisplayHandler;
		/// <summary>
		/// The single queue every producer posts to; Start is its only consumer, so state changes
		/// happen one event at a time.
		/// </summary>
		private BlockingCollection<EventData> eventList;
		/// <summary>
		/// All four timers are one-shot (AutoReset false) and only post an event when they fire;
		/// the current state decides what that event means.
		/// </summary>
		private Timer actionTimeoutTimer;
		private Timer statusTimeoutTimer;
		private Timer autoTransTimeoutTimer;
		private Timer repeatTimeoutTimer;
		/// <summary>
		/// Event the repeat timer re-posts as a press while a focus key is held; EventInvalid means
		/// no repeat. It is written on the loop thread and read on the timer thread.
		/// </summary>
		private EventName repeatEv = EventName.EventInvalid;

		/// <summary>
		/// Time of the last PTZ request in DateTime ticks, used by movePtz to space out commands.
		/// </summary>
		private long lastPtzTime = 0;

		/// <summary>
		/// Named mutex that serialises camera commands between the joystick thread and the loop;
		/// every user calls WaitOne(0), so a held mutex makes the caller skip its command instead
		/// of waiting.
		/// </summary>
		private static Mutex ptzMutex = new Mutex(false, "PtzMutex");

		/// <summary>
		/// Tells the logging and error-message code which kind of unit a result belongs to; None is
		/// used before any unit has been addressed, such as when a macro fails in a Wait step.
		/// </summary>
		private enum AccessUnit
		{
			None = 0,
			Camera = 1,
			Device = 2,
			Aileun = 3
		}

		/// <summary>
		/// A state is a method that handles one event and returns the state for the next one;
		/// returning a delegate to itself keeps the state.
		/// </summary>
		private delegate ActionHandler ActionHandler(EventData ev);

		private delegate void DisplayHandler();

		/// <summary>
		/// Appends the result to the in-memory list and then saves the whole list to its file, both
		/// under the list's lock, so a concurrent writer cannot interleave.
		/// </summary>
		private void AddCameraLog(int unit, int errorNo)
		 {
			 lock (this.cameraLog) {
				 ConnectionLog.AddLogList(ref this.cameraLog, unit, errorNo);
				 ConnectionLog.SaveLogFile(configFiles.CameraLog, ref this.cameraLog, "カメラ");
			 }
		 }
		private void AddDeviceLog(int unit, int errorNo)
		 {
			 lock (this.deviceLog) {
			 ConnectionLog.AddLogList(ref this.deviceLog, unit, errorNo);
			 ConnectionLog.SaveLogFile(configFiles.DeviceLog, ref this.deviceLog, "機器");
			 }
		 }
		private void AddAileunLog(int unit, int errorNo)
		 {
			 lock (this.aileunLog) {
			 ConnectionLog.AddLogList(ref this.aileunLog, unit, errorNo);
			 ConnectionLog.SaveLogFile(configFiles.AileunLog, ref this.aileunLog, "エルーア");
			 }
		 }

		//  
		// * コンストラクタ
		// * <param name="configFile">設定ファイル情報</param>
		// * <param name="map">キーマップデバイス</param>
		// * <param name="disp">ディスプレイデバイス</param>
		// * <param name="joy">スティックデバイス</param>
		// * <param name="pInfo">製品情報</param>
		//  
		public NormalMode(ConfigFile configFile,ref KeyMatrix map, ref ACM1602NI_drv disp, ref Joystick joy, ref ProductInfo pInfo)
		{
			// Only stores the devices and builds paths; nothing is started until Start is called.
			configFiles = configFile;
			dispDrv = disp;
			adDevice = joy;
			keyMap = map;
			product = pInfo;
			// RootDir is joined by plain concatenation, so any separator between it and "dev" must
			// come from RootDir.
			selectedCameraFile = StartUpApp.RootDir + string.Format("dev{0}shm{1}camera.txt", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
			langMessage = new Messages(product.language);
		}

		public void StartSettingServer()
		{
			// The helper program is looked for next to the entry assembly; the directory is that
			// assembly's location cut at its last separator.
			var path = Assembly.GetEntryAssembly().Location;
			path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));

			settingServer = new Process();
			settingServer.StartInfo.FileName = path + string.Format("{0}SettingUnitConfig.exe", Path.DirectorySeparatorChar);
			// The config file path is passed as the only argument; UseShellExecute must be false
			// for CreateNoWindow to take effect.
			settingServer.StartInfo.Arguments = configFiles.ConfigFilePath;
			settingServer.StartInfo.CreateNoWindow = true;
			//ウィンドウを表示しないようにする
			settingServer.StartInfo.UseShellExecute = false;
			//アプリケーションを起動する
			settingServer.Start();
		}

		//  
		// * 実処理
		//  
		public void Start()
		{
			// スタートアップカメラの取得
			int startupCameraNo = 1;
			// The saved camera number is used if it parses and is not above cameraCount; a missing
			// file, unparsable text or too large a number all fall back to camera 1.
			try {
				using (var sr = new StreamReader(selectedCameraFile)) {
					startupCameraNo = int.Parse(sr.ReadToEnd());
					if(startupCameraNo > product.cameraCount) {
						startupCameraNo = 1;
					}
				}
			}
			catch {
				startupCameraNo = 1;
			}
			StartSettingServer();
			var net = new NetworkInfo("eth0", configFiles.Interfaces, configFiles.WebPort);
			// The DNS flag is set globally on ExecHttpCommand before any camera command is sent.
			ExecHttpCommand.isEnableDnsServer = net.isDnsServerEnable();
			Console.WriteLine(string.Format("DNS:{0}", ExecHttpCommand.isEnableDnsServer));
			// The queue is created before any timer, device or server starts, so every producer
			// has a target from its first callback.
			eventList = new BlockingCollection<EventData>();
			try
			{
				// The timers are disposed when the using blocks end; autoTrans starts at 1 s and
				// action and status at 10 s, while the repeat timer gets its interval from
				// SetKeyRepeatTimer.
				using (autoTransTimeoutTimer = new Timer(1000)) {
					using (actionTimeoutTimer = new Timer(10000)) {
						using (statusTimeoutTimer = new Timer(10000)) {
							using (repeatTimeoutTimer = new Timer()) {
								autoTransTimeoutTimer.AutoReset = false;
								autoTransTimeoutTimer.Elapsed += new ElapsedEventHandler(AutoTransTimerTimeoutHandler);
								actionTimeoutTimer.AutoReset = false;
								actionTimeoutTimer.Elapsed += new ElapsedEventHandler(ActionTimerTimeoutHandler);
								statusTimeoutTimer.AutoReset = false;
								statusTimeoutTimer.Elapsed += new ElapsedEventHandler(StatusTimerTimeoutHandler);
								repeatTimeoutTimer.AutoReset = false;
								repeatTimeoutTimer.Elapsed += new ElapsedEventHandler(RepeatTimerTimeoutHandler);
								// The config files load in this order because SetStartupCamera
								// below needs cameraList, interlockList and aileunList already
								// built.
								cameraList = Camera.CreateCameraDictionary(configFiles.CameraSetting, product.cameraCount);
								// The device list, C00 macro and device log exist only when the
								// C00 option is set; ExecMacroActionTask reads deviceList, and
								// StateNormalAction starts macros only under the same flag.
								if (configFiles.isC00MacroAction) {
									deviceList = CameraController.Device.CreateDeviceDictionary(configFiles.AuxDevice, product.cameraCount);
									c00List = Macro.CreateMacroDictionaryByIndex(configFiles.C00Macro, 0);
									deviceLog = ConnectionLog.CreateLogList(configFiles.DeviceLog);
								}
								aileunList = Aileun.CreateAileunDictionary(configFiles.AileunSetting, product.aileunCount);
								interlockList = Interlocking.CreateInterlockingDictionary(configFiles.InterlockSetting, product);
								unitSetting = UnitSetting.LoadSettingFile(configFiles.UnitSetting);
								// StateNormalAction sends custom numbers 1 to 80 to the camera
								// through this table.
								customCommandList = CustomCommand.CreateCustomCommandDictionary(configFiles.CameraCustom, 80);
								// Camera groups are loaded only for macro-capable products;
								// ExecCameraCustomCommand reads groupList under the same
								// isMacroAction test.
								if (product.isMacroAction) {
									groupList = CameraGroup.CreateGroupDictionary(configFiles.CameraGroup, product.groupCount);
								}
								cameraLog = ConnectionLog.CreateLogList(configFiles.CameraLog);
								aileunLog = ConnectionLog.CreateLogList(configFiles.AileunLog);
								// Selects the saved camera without starting its stream or
								// switching the Aileun, unlike SelectCamera.
								SetStartupCamera(startupCameraNo);
								// ディスプレイ起動
								DrawDisplay();
								// The device tasks are only kept in locals; the display, joystick
								// and key matrix report through the delegates set here, not
								// through these tasks.
								Task<int> task0 = dispDrv.DisplayMain();
								// スティック起動
								adDevice.LoadCalibration(configFiles.Calibration);
								// The handler is set, and sensitivity is loaded, before
								// AdConvertMain starts, so the first joystick sample already has a
								// handler and its scaling percentages.
								adDevice.SetDelegate(JoystickEventHandler);
								adDevice.SetErrorDelegate(JoystickErrorHandler);
								sensitivity = Sensitivity.LoadSensitivityFile(configFiles.Sensitivity);
								Task<int> task1 = adDevice.AdConvertMain();
								// キーマップ起動
								keyMap.SetDelegate(KeyEventHandler);
								Task<int> task2 = keyMap.KeyMatrixMain();
								//カメラ切替えリモコンコマンド受信サーバ
								ReceiveCommand rc = new ReceiveCommand();
								rc.SetCameraDelegate(ChangeCameraHandler);
								// Listens on cmdServerPortNum; remote camera-change commands
								// become EventChangeCamera through ChangeCameraHandler.
								Task<int> task3 = rc.StartCommandServer(cmdServerPortNum);
								// ベースステート保存
								ActionHandler curActionHandler = new ActionHandler(StateNormalAction);
								rc.SetStateBusy(isBusyState(curActionHandler));
								curDisplayHandler = new DisplayHandler(DrawDisplay);
								curDisplayHandler();
								while (true)
								{
									try {
										EventData evd;
										// Waits up to 1 s for an event; on a timeout the loop runs
										// again without calling a handler or redrawing.
										if (eventList.TryTake(out evd, 1000))
										{
											var evdata = "";
											// Key events carry a KeyState and camera changes an
											// int, so their data is appended to the console line.
											if ((evd.Name >= EventName.KeyEvent0 &&
											    evd.Name <= EventName.KeyEventFocusNear)) {
												if ((KeyMatrix.KeyState) evd.data == KeyMatrix.KeyState.pressed)
													evdata = "(pressed)";
												else if ((KeyMatrix.KeyState) evd.data == KeyMatrix.KeyState.released)
													evdata = "(released)";
											}
											else if (evd.Name == EventName.EventChangeCamera)
												evdata = " " + ((int) evd.data).ToString();
											// Digits typed in the password state are logged as
											// PasswordInput, so the typed digits never reach the
											// console.
											if (curActionHandler == StatePasswordAction &&
											    evd.Name >= EventName.KeyEvent0 && evd.Name <= EventName.KeyEvent9)
												Console.WriteLine($"{evd.date}:PasswordInput{evdata}");
											else
												Console.WriteLine($"{evd.date}:{evd.Name}{evdata}");
											// The command server sees the unit as busy while an
											// event is handled; afterwards the flag follows the
											// new state.
											rc.SetStateBusy(true);
											// The handler may make blocking HTTP calls, so the
											// loop and the display wait until it returns.
											var nextActionHandler = curActionHandler?.Invoke(evd);
											// Delegate equality compares target and method, so a
											// new delegate to the same state compares equal, and
											// only a real state change is logged.
											if (nextActionHandler != curActionHandler)
											{
												Console.WriteLine(curActionHandler.Method.Name + " -> " + nextActionHandler.Method.Name);
												curActionHandler = nextActionHandler;
											}
											// デバイス更新
											curDisplayHandler();
											rc.SetStateBusy(isBusyState(curActionHandler));
										}
									}
									catch(Exception ex) {
										// An exception from a handler is printed and the loop goes
										// on to the next event, so one failing command does not
										// stop the controller.
										Console.WriteLine(ex);
									}
								}
							}
						}
					}
				}
			}
			finally
			{
				eventList?.Dispose();
			}
		}

		/// <summary>
		/// Busy means any state except normal, password and password error; PTZ, focus, macro and
		/// unit-info states all count as busy.
		/// </summary>
		private bool isBusyState(ActionHandler curState)
		{
			bool isBusy = false;

			if(curState != StateNormalAction && curState != StatePasswordAction && curState != StatePasswordErrorAction) {
				isBusy = true;
			}
			return isBusy;
		}

		/// <summary>
		/// Codes below 300 show the OK text; e.g. a 404 reply is shown by formatting 404 into
		/// statusHttpErrorStr.
		/// </summary>
		private string GetHttpStatusMessage(HttpStatusCode status)
		{
			if (((int)status < 300))
				return langMessage.statusOkStr;
			else
				return string.Format(langMessage.statusHttpErrorStr, (int)status);
		}

		/// <summary>
		/// Maps a connection failure type to status text; the three DNS kinds share one message,
		/// and any type not listed gets the generic error.
		/// </summary>
		private string GetConnectionExceptionMessage(ConnectionException.ErrorType type, AccessUnit unitType)
		{
			string message = "";

			switch(type) {
			case ConnectionException.ErrorType.ConnectionTimeOut:
				message = langMessage.statusTimeoutStr;
				break;
			case ConnectionException.ErrorType.ConnectionError:
				message = langMessage.statusConnectErrorStr;
				break;
			case ConnectionException.ErrorType.NotSetDnsServer:
			case ConnectionException.ErrorType.AddressNotFoundByDns:
			case ConnectionException.ErrorType.DnsError:
				message = langMessage.statusDnsErrorStr;
				break;
			// UnregisteredUnit for a switcher or with no unit type leaves the message empty.
			case ConnectionException.ErrorType.UnregisteredUnit:
				if (unitType == AccessUnit.Camera) {
					message = langMessage.statusNoCameraStr;
				}
				else if (unitType == AccessUnit.Device) { 
					message = langMessage.statusNoDeviceStr;
				}
				break;
			case ConnectionException.ErrorType.UnregisteredCmd:
				message = langMessage.statusNoCommnadStr;
				break;
			default:
				message = langMessage.statusErrorStr;
				break;
			}
			return message;
		}

		//  
		// * HTTP命令実行完了取得
		//  
		public HttpStatusCode WaitHttpResponse(Task<HttpStatusCode> task)
		{
			// Blocks the caller until the request ends; a failed request makes Wait throw
			// AggregateException, which the command methods catch. The result is logged against
			// the selected camera and shown as the status.
			task.Wait();
			AddCameraLog(selectedCameraNumber, (int)task.Result);
			SetStatusMssage(GetHttpStatusMessage(task.Result));
			return task.Result;
		}

		/// <summary>
		/// Used by the macro task, which runs off the loop thread: the result goes to the log of
		/// the given unit, and the status text is posted as EventHTTPResponse so the state handler
		/// applies it on the loop thread.
		/// </summary>
		private HttpStatusCode WaitHttpResponse(Task<HttpStatusCode> task, AccessUnit unitType, int number)
		{
			task.Wait();
			switch (unitType) {
			case AccessUnit.Camera:
				AddCameraLog(number, (int)task.Result);
				break;
			case AccessUnit.Device:
				AddDeviceLog(number, (int)task.Result);
				break;
			case AccessUnit.Aileun:
				AddAileunLog(number, (int)task.Result);
				break;
			}
			EventData ev = new EventData();
			ev.Name = EventName.EventHTTPResponse;
			ev.data = GetHttpStatusMessage(task.Result);
			ev.date = DateTime.Now;
			eventList?.TryAdd(ev);
			return task.Result;
		}

		private void CameraCommandException(ConnectionException connEx)
		{
			// UnnecessaryCommand is only printed; it neither changes the status nor is logged.
			if(connEx.Type == ConnectionException.ErrorType.UnnecessaryCommand) {
				Console.WriteLine(string.Format("カメラ{0}:UnnecessaryCommand", selectedCameraNumber));
			}
			else {
				SetStatusMssage(GetConnectionExceptionMessage(connEx.Type, AccessUnit.Camera));
				// UnregisteredCmd updates the status but is not written to the camera log.
				if (connEx.Type != ConnectionException.ErrorType.UnregisteredCmd) {
					AddCameraLog(selectedCameraNumber, (int)connEx.Type);
				}
			}
		}

		// AF START
		private void SetAutoFocus()
		{
			// WaitOne(0) returns at once; if the mutex is held, the autofocus request is dropped
			// with no status change.
			try {
				if (ptzMutex.WaitOne(0)) {
					Task<HttpStatusCode> task = selectedCamera.SetAutoFocus();
					WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				// Each inner exception is handled as a ConnectionException and reported through
				// CameraCommandException.
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					CameraCommandException(connEx);
				}
			}
		}

		// MF START
		private void SetManualFocus()
		{
			// Same pattern as SetAutoFocus; the focus key handlers call this before FocusFar or
			// FocusNear so the camera is in manual focus first.
			try {
				if (ptzMutex.WaitOne(0)) {
					Task<HttpStatusCode> task = selectedCamera.SetManualFocus();
					WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					CameraCommandException(connEx);
				}
			}
		}

		// focus far
		private void FocusFar()
		{
			// After a successful start the repeat timer is armed, so while the key is held a new
			// pressed event for it arrives every GetInterval_Focus() and restarts the move.
			try {
				if (ptzMutex.WaitOne(0)) {
					Task<HttpStatusCode> task = selectedCamera.FocusFarStart();
					WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
					SetKeyRepeatTimer(EventName.KeyEventFocusFar, selectedCamera.GetInterval_Focus());
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					// On failure the repeat is cancelled, so an unreachable camera is not retried
					// on each tick.
					SetKeyRepeatTimer(EventName.EventInvalid, selectedCamera.GetInterval_Focus());
					CameraCommandException(connEx);
				}
			}
		}

		// focus near
		private void FocusNear()
		{
			try {
				if(ptzMutex.WaitOne(0)) { 
					Task<HttpStatusCode> task = selectedCamera.FocusNearStart();
					WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
					SetKeyRepeatTimer(EventName.KeyEventFocusNear, selectedCamera.GetInterval_Focus());
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					SetKeyRepeatTimer(EventName.EventInvalid, selectedCamera.GetInterval_Focus());
					CameraCommandException(connEx);
				}
			}
		}

		// focus stop
		private void FocusStop()
		{
			try {
				if (ptzMutex.WaitOne(0)) {
					// The repeat timer is stopped before the stop command is sent, so it posts no
					// further presses for this key.
					SetKeyRepeatTimer(EventName.EventInvalid, selectedCamera.GetInterval_Focus());
					Task<HttpStatusCode> task = selectedCamera.FocusStop();
					WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					CameraCommandException(connEx);
				}
			}
		}

		// move preset position
		private bool MovePresetPosition(int preset)
		{
			// Returns true only for a 2xx or 3xx reply; a held mutex, an error status or a
			// connection failure all give false, and the caller then shows no action message.
			try {
				if (ptzMutex.WaitOne(0)) {
					Task<HttpStatusCode> task = selectedCamera.MovePresetPosition(preset);
					int httpStatus = (int)WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
					if (httpStatus >= 200 && httpStatus < 400) {
						return true;
					}
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					CameraCommandException(connEx);
				}
			}
			return false;
		}

		// set preset position
		private bool SetPresetPosition(int preset)
		{
			// Same result rules as MovePresetPosition; called from the password state once the
			// password has matched.
			try {
				if (ptzMutex.WaitOne(0)) {
					Task<HttpStatusCode> task = selectedCamera.SetPresetPosition(preset);
					int httpStatus = (int)WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
					if (httpStatus >= 200 && httpStatus < 400) {
						return true;
					}
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					CameraCommandException(connEx);
				}
			}
			return false;
		}

		/// <summary>
		/// Commands of type Marcro on macro-capable products go to the camera group named by the
		/// command and return true once the group task ends, without checking a status; all others
		/// go to the selected camera and succeed on 2xx or 3xx.
		/// </summary>
		private bool ExecCameraCustomCommand(int no)
		{
			try {
				if (ptzMutex.WaitOne(0)) {
					Task<HttpStatusCode> task;
					if (product.isMacroAction && 
					    customCommandList[no.ToString()].Type == CustomCommand.ActionType.Marcro) {
						int groupNo = customCommandList[no.ToString()].GetGroupNumber();

						Console.WriteLine($"Custom:[{no}]");
						Console.WriteLine("Group:[" + customCommandList[no.ToString()].Maker + "]");
						var actionStr = "";
						foreach(var action in customCommandList[no.ToString()].ActionName) {
							actionStr += action + ",";
						}
						Console.WriteLine("Action:[" + actionStr + "]");
						task = groupList[groupNo.ToString()].ExecCustomCommand(cameraList, customCommandList[no.ToString()]);
						task.Wait();
						ptzMutex.ReleaseMutex();
						return true;
					}
					task = selectedCamera.ExecCustomCommand(customCommandList[no.ToString()]);
					int httpStatus = (int)WaitHttpResponse(task);
					ptzMutex.ReleaseMutex();
					if (httpStatus >= 200 && httpStatus < 400) {
						return true;
					}
				}
			}
			catch (AggregateException allEx) {
				ptzMutex.ReleaseMutex();
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					CameraCommandException(connEx);
				}
			}
			catch (KeyNotFoundException) {
				// a group number with no group: the mutex is still let go
				ptzMutex.ReleaseMutex();
			}
			return false;
		}

		/// <summary>
		/// Runs on a pool thread from ExecMacroCommand and walks the macro's actions in order. The
		/// controllers and camera number are taken once at the start, so a camera change during the
		/// macro does not move later selected-unit steps. A non-2xx/3xx status, a connection
		/// failure or cancellation ends the loop; other exceptions are printed and the next action
		/// still runs.
		/// </summary>
		private void ExecMacroActionTask(Macro macroInfo, CancellationToken ct)
		{
			// This local shadows the selectedCamera field, keeping the macro on the camera that
			// was selected when it began.
			ICameraController selectedCamera = cameraList[selectedCameraNumber.ToString()].CreateCameraController();
			// デバイスコントローラーを生成
			DeviceController aux = deviceList[selectedCameraNumber.ToString()].CreateDeviceController();
			int selectedNumber = selectedCameraNumber;
			AccessUnit unitType = AccessUnit.None;
			// unitType and logNumber record the unit of the latest step, so a connection failure
			// is logged and described against that unit.
			int logNumber = 0;
			EventData ev = new EventData();
			ev.Name = EventName.EventFinishMacro;
			ev.data = null;

			foreach (var action in macroInfo.ActionList) {
				try {

					//if キャンセル要求があるなら
					ct.ThrowIfCancellationRequested();

					Task<HttpStatusCode> task;
					int httpStatus = (int)HttpStatusCode.OK;
					CustomCommand cc;
					switch (action.Value.Action) {
					// Waits in 1 s steps and checks for cancellation between them, so Clear stops
					// a wait within about a second; e.g. a value of 5 sleeps five times.
					case MacroAction.ActionType.Wait:
						int waitSec = int.Parse(action.Value.CommandValue);
						int waitCount = 0;
						Console.WriteLine($"Macro({action.Value.Action}):{waitSec}sec");
						while (waitCount < waitSec) {
							//if キャンセル要求があるなら
							ct.ThrowIfCancellationRequested();
							Thread.Sleep(1000);
							waitCount++;
						}
						break;
					case MacroAction.ActionType.SelectedCamera:
						unitType = AccessUnit.Camera;
						logNumber = selectedNumber;
						cc = new CustomCommand(CustomCommand.ActionType.ActionCustom, "", "", action.Value.CommandValue);
						task = selectedCamera.ExecCustomCommand(cc);
						httpStatus = (int)WaitHttpResponse(task, AccessUnit.Camera, selectedNumber);
						break;
					case MacroAction.ActionType.FixCamera:
						unitType = AccessUnit.Camera;
						// Fixed-unit steps name their unit in Number, which is used as the
						// dictionary key and, once parsed, as the log number.
						logNumber = int.Parse(action.Value.Number);
						ICameraController fixedCamera = cameraList[action.Value.Number].CreateCameraController();
						cc = new CustomCommand(CustomCommand.ActionType.ActionCustom, "", "", action.Value.CommandValue);
						task = fixedCamera.ExecCustomCommand(cc);
						httpStatus = (int)WaitHttpResponse(task, AccessUnit.Camera, logNumber);

						break;
					case MacroAction.ActionType.SelectedDevice:
						unitType = AccessUnit.Device;
						logNumber = selectedNumber;
						task = aux.ExecCommand(action.Value.CommandValue);
						httpStatus = (int)WaitHttpResponse(task, AccessUnit.Device, selectedNumber);

						break;
					case MacroAction.ActionType.FixDevice:
						unitType = AccessUnit.Device;
						logNumber = int.Parse(action.Value.Number);
						DeviceController fixedAux = deviceList[action.Value.Number].CreateDeviceController();
						task = fixedAux.ExecCommand(action.Value.CommandValue);
						httpStatus = (int)WaitHttpResponse(task, AccessUnit.Device, logNumber);

						break;
					}
					// Wait steps leave httpStatus at OK (200), so only a failed HTTP step ends the
					// macro here; this break leaves the foreach, not the switch.
					if (httpStatus < 200 || httpStatus >= 400) {
						Console.WriteLine($"Macro {macroInfo.MacroId}:StatusCode {httpStatus}");
						break;
					}
				}
				catch (AggregateException allEx) {
					// Each failure is posted as a status event and logged for the unit of the
					// current step; with unitType None nothing is logged.
					foreach (ConnectionException connEx in allEx.InnerExceptions) {
						EventData ev2 = new EventData();
						ev2.Name = EventName.EventHTTPResponse;
						ev2.data = GetConnectionExceptionMessage(connEx.Type, unitType);
						ev2.date = DateTime.Now;
						eventList?.TryAdd(ev2);
						switch (unitType) {
						case AccessUnit.Camera:
							AddCameraLog(logNumber, (int)connEx.Type);
							break;
						case AccessUnit.Device:
							AddDeviceLog(logNumber, (int)connEx.Type);
							break;
						case AccessUnit.Aileun:
							AddAileunLog(logNumber, (int)connEx.Type);
							break;
						}
					}
					Console.WriteLine("Macro " + macroInfo.MacroId + ":ConnectionException");
					break;
				}catch(OperationCanceledException) {
					Console.WriteLine("Macro " + macroInfo.MacroId + ":Cancell");
					break;
				}
				catch (Exception ex) {
					// Other errors, such as an unparsable number in an action, are printed, and
					// the macro moves on to its next action.
					Console.WriteLine("ExecMacroActionTask Exception");
					Console.WriteLine(ex.ToString());
				}
			}
			Console.WriteLine("ExecMacroActionTask End");
			// The finish event is posted whichever way the loop ends; StateCustom00Action waits
			// for it before returning to the normal state.
			ev.date = DateTime.Now;
			eventList?.TryAdd(ev);
		}

		/// <summary>
		/// Replaces the previous cancellation source and starts the macro on the thread pool
		/// without waiting, so the loop keeps handling events such as Clear while it runs.
		/// </summary>
		private void ExecMacroCommand(Macro macroInfo)
		{
			cancellationToken?.Dispose();
			cancellationToken = new CancellationTokenSource();
			CancellationToken ct = cancellationToken.Token;

			Task task = Task.Run(() => {
				//if キャンセル要求があるなら
				ct.ThrowIfCancellationRequested();

				ExecMacroActionTask(macroInfo, ct);
			}, ct);
			Console.WriteLine("Macro C" + macroInfo.MacroId + ":Exec");
		}

		// ヘッドを動かす
		private async Task<bool> movePtz(int[] speed)
		{
			// A command is sent only when the filtered speed changes; a repeat of the same speed
			// returns false at once.
			if (isPtzChangeSpeed(speed)) {
				try {

					// リクエスト許容時間を過ぎていない場合はreturn
					if (lastPtzTime > DateTime.Now.Ticks) {
						lastPtzTime = DateTime.Now.Ticks;
						return false;
					}

					//最後にパンチルトズームコマンドを送ってからインターバルが経過していないならどうでもいいやん
					long? interval = selectedCamera?.GetInterval() * 10000L;
					if (lastPtzTime + interval > DateTime.Now.Ticks) {
						return false;
					}
					//スタビライザーかけるかどうか
					int[] newSpeed = selectedCamera?.GetPtzSpeed(speed);

					// If the camera's filtering turns pan, tilt and zoom all to zero, the raw
					// speeds are zeroed too, so an explicit stop is sent and stored.
					if(newSpeed[0]==0 && newSpeed[1]==0 && newSpeed[2]==0) {
						speed[0] = 0;speed[1] = 0;speed[2] = 0;
					}

					// パンチルトズームコマンドを送る
					lastPtzTime = DateTime.Now.Ticks;
					HttpStatusCode res = await selectedCamera?.MovePTZ(speed[0], speed[1], speed[2]);
					// curPtzSpeed now refers to the caller's array, which is the event's data.
					curPtzSpeed = speed;
					lastPtzTime = DateTime.Now.Ticks;

					// 終了メッセージを作る
					SetStatusMssage(GetHttpStatusMessage(res));
					AddCameraLog(selectedCameraNumber, (int)res);
					return true;
				}
				catch (ConnectionException connEx) {
					// 終了メッセージを作る
					SetStatusMssage(GetConnectionExceptionMessage(connEx.Type, AccessUnit.Camera));
					AddCameraLog(selectedCameraNumber, (int)connEx.Type);
					// After a failure the stored speed is set to stop, which lets StatePtzAction
					// return to normal and makes the next nonzero input count as a change.
					curPtzSpeed[0] = 0;
					curPtzSpeed[1] = 0;
					curPtzSpeed[2] = 0;
				}
				catch(Exception ex) {
					Console.WriteLine(ex);
					curPtzSpeed[0] = 0;
					curPtzSpeed[1] = 0;
					curPtzSpeed[2] = 0;
				}
			}
			return false;
		}

		private bool isPtzAllStop()
		{
			return (curPtzSpeed[0] == 0 && curPtzSpeed[1] == 0 && curPtzSpeed[2] == 0);
		}

		/// <summary>
		/// Compares filtered old and new speeds and returns true if pan or tilt differs, or zoom
		/// differs; e.g. filtered (0,0,0) against (0,0,3) gives true. With no selected camera it
		/// gives false.
		/// </summary>
		private bool isPtzChangeSpeed(int[] speed)
		{
			int[] curSpeed = selectedCamera?.GetPtzSpeed(curPtzSpeed);
			int[] newSpeed = selectedCamera?.GetPtzSpeed(speed);
			if(curSpeed == null || newSpeed == null) {
				return false;
			}
			return !(curSpeed[0] == newSpeed[0] && curSpeed[1] == newSpeed[1]) || !(curSpeed[2] == newSpeed[2]);
		}

		// ユニット情報を取得
		private List<DisplayText> GetUnitInfo(int number)
		{
			// Returns the screens for custom 92 (seven network screens) or 91 (version and model);
			// any other number gives an empty list, which StateNormalAction treats as not an info
			// number.
			List<DisplayText> textList = new List<DisplayText>();
			DisplayText text;

			if (number == 92) {
				var net = new NetworkInfo("eth0",configFiles.Interfaces,configFiles.WebPort);
				// An empty link speed is shown as the link-down text.
				if (net.LinkSpeed.Length == 0) {
					// Each title and value is left-aligned and padded to 16 characters.
					text = new DisplayText("UI90-01", -1, string.Format($"{langMessage.networkInfoTitle[0], -16}"),
					                       string.Format($"{langMessage.linkdownStr, -16}"), "");
				}
				else {
					text = new DisplayText("UI90-01", -1, string.Format($"{langMessage.networkInfoTitle[0], -16}"),
					                       string.Format($"{net.LinkSpeed, -16}"), "");
				}
				textList.Add(text);
				text = new DisplayText("UI90-02", -1, string.Format($"{langMessage.networkInfoTitle[1], -16}"),
				                       string.Format($"{net.MacAddr, -16}"), "");
				textList.Add(text);
				string dup = "";
				// The duplication marker is appended to the IPv4 title, not to the address.
				if (net.isDupAddress) {
					dup = langMessage.duplicationStr;
				}
				text = new DisplayText("UI90-02", -1, string.Format($"{langMessage.networkInfoTitle[2] + dup, -16}"),
				                       string.Format($"{net.IpV4Address, -16}"), "");
				textList.Add(text);
				text = new DisplayText("UI90-03", -1, string.Format($"{langMessage.networkInfoTitle[3], -16}"),
				                       string.Format($"{net.NetMask, -16}"), "");
				textList.Add(text);
				text = new DisplayText("UI90-04", -1, string.Format($"{langMessage.networkInfoTitle[4], -16}"),
				                       string.Format($"{net.DefaultGateway, -16}"), "");
				textList.Add(text);
				text = new DisplayText("UI90-05", -1, string.Format($"{langMessage.networkInfoTitle[5], -16}"),
				                       string.Format($"{net.DnsServer, -16}"), "");
				textList.Add(text);
				text = new DisplayText("UI90-05", -1, string.Format($"{langMessage.networkInfoTitle[6], -16}"),
				                       string.Format($"{net.WebPort, -16}"), "");
				textList.Add(text);
			}else if(number == 91) {
				FileVersionInfo ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
				text = new DisplayText("UI91-01", -1, string.Format($"{langMessage.softVerStr, -16}"),
				                       string.Format($"Ver,{ver.ProductVersion,-12}"), "");
				textList.Add(text);
				text = new DisplayText("UI91-02", -1, string.Format($"{langMessage.modelStr, -16}"),
				                       string.Format($"{product.modelName,-12}"), "");
				textList.Add(text);
			}
			return textList;
		}

		//  
		// * 表示画面を作成して、表示デバイスに描画する
		//  
		private void DrawDisplay()
		{
			var line1 = string.Format($"{langMessage.selectCameraStr}{selectedCameraNumber:d2}   {statusMessage,8}");
			var line2 = string.Format($"{actionMessage,-14}{numberMessage,2}");
			var text = new DisplayText("aa", 0, line1, line2, "");
			dispDrv.DrawDisplay(text);
		}

		// 
		// * 表示画面を作成して、表示デバイスに描画する
		// 
		private void DrawWaittingDisplay()
		{
			// Same first line as DrawDisplay with the waiting text below; drawn directly while a
			// preset is being stored.
			var line1 = string.Format($"{langMessage.selectCameraStr}{selectedCameraNumber:d2}   {statusMessage,8}");
			var line2 = string.Format($"{langMessage.waitingStr}");
			var text = new DisplayText("aa", 0, line1, line2, "");
			dispDrv.DrawDisplay(text);
		}

		private void DrawPasswordDisplay()
		{
			var line1 = string.Format($"{passwordMessage,8}{statusMessage,8}");
			var line2 = string.Format($"{actionMessage,14}  ");
			var text = new DisplayText("aa", 0, line1, line2, "");
			dispDrv.DrawDisplay(text);
		}

		private void DrawNetInfoDisplay()
		{
			dispDrv.DrawDisplay(curUnitInfoText);
		}
		private void JoystickEventHandler(int[] value)
		{
			// Joystick input is processed only when running on a Raspberry Pi.
			if (PiGpioHelper.IsRasberryPi()) {
				// Takes the PTZ mutex without waiting; while the loop is sending a command,
				// samples are dropped.
				if (ptzMutex.WaitOne(0)) {
					// Scales each axis in place by its sensitivity percent with integer division;
					// e.g. 80 at 50% gives 40, and -3 at 50% gives -1, since division truncates
					// toward zero.
					value[0] = value[0] * this.sensitivity.panSensitivity / 100;
					value[1] = value[1] * this.sensitivity.tiltSensitivity / 100;
					value[2] = value[2] * this.sensitivity.zoomSensitivity / 100;
					// Only samples whose filtered speed differs from the last one sent are queued,
					// so a stick held still does not flood the queue.
					if (isPtzChangeSpeed(value)) {
						EventData ev = new EventData();
						ev.Name = EventName.EventPTZ;
						ev.data = value;
						ev.date = DateTime.Now;
						eventList?.TryAdd(ev);
					}
					ptzMutex.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// A read error ends the whole process with exit code 1.
		/// </summary>
		private void JoystickErrorHandler()
		{
			Console.WriteLine(string.Format("JoyStick Read Error!! Restart at {0}", DateTime.Now));
			Environment.Exit(1);
		}

		//  
		// * キーマップデバイスのイベントハンドラ
		// * <param name="key">入力キー情報</param>
		//  
		private void KeyEventHandler(KeyMatrix.KeyEvent key)
		{
			// The bound is the table length (20), so every id from 20 up is dropped here.
			if (key.KeyId >= keyEventConverter.Length)
				return;
			EventData ev = new EventData();
			ev.Name = keyEventConverter[key.KeyId];
			// The key state travels as data, so the states can tell a press from a release.
			ev.data = key.State;
			ev.date = DateTime.Now;
			eventList?.TryAdd(ev);
		}

		/// <summary>
		/// Other command types are ignored; the camera number is checked later by
		/// ChangeSelecetedCameta and SelectCamera.
		/// </summary>
		private void ChangeCameraHandler(ReceiveCommand.CmdType cmdType, int CameraNo)
		{
			if (cmdType == ReceiveCommand.CmdType.ChangeCamera) {
				EventData ev = new EventData();
				ev.Name = EventName.EventChangeCamera;
				ev.data = CameraNo;
				ev.date = DateTime.Now;
				eventList?.TryAdd(ev);
			}
		}

		//  
		// * 自動画面遷移用タイマーのイベントハンドラ
		// * <param name="sender"></param>
		// * <param name="e">イベント情報</param>
		//  
		private void AutoTransTimerTimeoutHandler(object sender, ElapsedEventArgs e)
		{
			EventData ev = new EventData();
			ev.Name = EventName.TimerEventAutoTrans;
			ev.data = null;
			ev.date = DateTime.Now;
			eventList?.TryAdd(ev);
		}

		//  
		// * ユニット応答待ち用タイマーのイベントハンドラ
		// * <param name="sender"></param>
		// * <param name="e">イベント情報</param>
		//  
		private void ActionTimerTimeoutHandler(object sender, ElapsedEventArgs e)
		{
			EventData ev = new EventData();
			ev.Name = EventName.TimerEventActionDisplay;
			ev.data = null;
			ev.date = DateTime.Now;
			eventList?.TryAdd(ev);
		}

		//  
		// * ステータス表示用タイマーのイベントハンドラ
		// * <param name="sender"></param>
		// * <param name="e">イベント情報</param>
		//  
		private void StatusTimerTimeoutHandler(object sender, ElapsedEventArgs e)
		{
			EventData ev = new EventData();
			ev.Name = EventName.TimerEventStatusDisplay;
			ev.data = null;
			ev.date = DateTime.Now;
			eventList?.TryAdd(ev);
		}

		private void RepeatTimerTimeoutHandler(object sender, ElapsedEventArgs e)
		{
			// Fires once per interval and re-posts the held key as a new press; FocusFar or
			// FocusNear then re-arms the timer for the next one.
			if(repeatEv != EventName.EventInvalid) {
				EventData ev = new EventData();
				ev.Name = repeatEv;
				ev.data = KeyMatrix.KeyState.pressed;
				ev.date = DateTime.Now;
				eventList?.TryAdd(ev);
			}
		}

		/// <summary>
		/// An EventInvalid key or a non-positive interval stops repeating; otherwise the interval
		/// is set and the one-shot timer is started.
		/// </summary>
		private void SetKeyRepeatTimer(EventName repeatKey, int interval)
		{
			if(repeatKey == EventName.EventInvalid || interval <= 0) {
				repeatTimeoutTimer.Stop();
				repeatEv = EventName.EventInvalid;
			}
			else {
				repeatTimeoutTimer.Interval = interval;
				repeatEv = repeatKey;
				repeatTimeoutTimer.Start();
			}
		}

		//  
		// * キー番号取得
		// * <param name="inputNumber">押されたキー</param>
		//  
		private void SetNumberMessage(int inputNumber)
		{
			// Keeps only the last two digits: from empty, 3 gives "03"; then 5 takes the second
			// digit 3 and makes 35; then 7 takes 5 and makes "57". The digit is the integer value
			// of the key's EventName.
			int num;
			if (numberMessage.Length <= 0) {
				num = inputNumber;
			}
			else {
				num = int.Parse(numberMessage[1].ToString());
				num *= 10;
				num += inputNumber;
			}

			numberMessage = string.Format("{0:d2}", num);
		}

		//  
		// * 選択番号取得
		//  
		private int GetSelectedNumber()
		{
			// Returns -1 when nothing has been typed, which callers tell apart from "00" (0).
			if (numberMessage.Length > 0)
				{
				return int.Parse(numberMessage);
			}else
				return -1;
		}

		/// <summary>
		/// Restarting the 10 s timer keeps a new status on screen for a full period.
		/// </summary>
		private void SetStatusMssage(string message)
		{
			statusMessage = message;
			statusTimeoutTimer.Stop();
			statusTimeoutTimer.Start();
		}
		private void ClearStatusMessage()
		{
			statusMessage = "";
			statusTimeoutTimer.Stop();
		}
		private void ClearSelectedNumber()
		{
			numberMessage = "";
		}

		/// <summary>
		/// Restarts the one-shot auto-transition timer with a new interval in milliseconds.
		/// </summary>
		private void SetAutoTransTimer(int timeout)
		{
			autoTransTimeoutTimer.Stop();
			autoTransTimeoutTimer.Interval = timeout;
			autoTransTimeoutTimer.Start();
		}
		private void ClearAutoTransTimer()
		{
			autoTransTimeoutTimer.Stop();
		}

		private void SetActionMssage(string message)
		{
			actionMessage = message;
			actionTimeoutTimer.Stop();
			actionTimeoutTimer.Start();
		}
		private void ClearActionMssage()
		{
			actionMessage = "";
			actionTimeoutTimer.Stop();
		}
		// 起動時のカメラ設定
		private void SetStartupCamera(int cameraNo)
		{
			// The lookups throw KeyNotFoundException if the number has no entry in cameraList or
			// interlockList.
			selectedCameraNumber = cameraNo;
			selectedCamera = cameraList[selectedCameraNumber.ToString()].CreateCameraController();
			int interval = selectedCamera.GetInterval();
			File.WriteAllText(selectedCameraFile, selectedCameraNumber.ToString());
			if (interlockList[selectedCameraNumber.ToString()].IsEnable()) {
				var inter = interlockList[selectedCameraNumber.ToString()];
				selectedAileun = aileunList[inter.AileunID].CreateAileunController();
			}
			else {
				selectedAileun = null;
			}
			Console.WriteLine(string.Format("Camera{0}:PTZ Interval = {1}sec",selectedCameraNumber, interval));
		}
		//  
		// * シリアルポートを使用して指定したカメラに切り替える
		// * <param name="cameraNo">カメラ番号</param>
		//  
		private bool SelectCamera(int cameraNo)
		{
			// Numbers above cameraCount are rejected before any state changes, and the caller then
			// shows a setting error.
			if (cameraNo > product.cameraCount) { 
				return false;
			}
			selectedCameraNumber = cameraNo;
			selectedCamera = cameraList[selectedCameraNumber.ToString()].CreateCameraController();
			// Unlike SetStartupCamera, the new camera's stream is started and a linked Aileun is
			// switched to the interlock channel.
			selectedCamera.StartStream();
			File.WriteAllText(selectedCameraFile, selectedCameraNumber.ToString());
			Console.WriteLine($"Current CameraNo: {selectedCameraNumber}");

			if (interlockList[selectedCameraNumber.ToString()].IsEnable()) {
				try {
					var inter = interlockList[selectedCameraNumber.ToString()];
					selectedAileun = aileunList[inter.AileunID].CreateAileunController();
					HttpStatusCode status = selectedAileun.SelectCamera(int.Parse(inter.Ch));
					// Both results and connection failures are logged under the Aileun's unit id;
					// neither changes the status text.
					AddAileunLog(selectedAileun.UnitId, (int)status);
				}
				catch (AggregateException allEx) {
					foreach (ConnectionException connEx in allEx.InnerExceptions) {
						AddAileunLog(selectedAileun.UnitId, (int)connEx.Type);
					}
				}
			}
			else {
				selectedAileun = null;
			}
			return true;
		}
		//  
		// * シリアルポートを使用してカスタムコマンドを実行
		// * <param name="number">カスタム番号</param>
		//  
		private bool AileunCustomCommand(int number)
		{
			try {
				if (selectedAileun != null) {
					// Only 81 to 84 map to Aileun operations; the outcome of the call does not
					// change the return value.
					switch (number) {
					case 81:
						var status = selectedAileun.MultiDisplay();
						AddAileunLog(selectedAileun.UnitId, (int)status);
						break;
					case 82:
						status = selectedAileun.Sequence();
						AddAileunLog(selectedAileun.UnitId, (int)status);
						break;
					case 83:
						status = selectedAileun.DisplayDivDown();
						AddAileunLog(selectedAileun.UnitId, (int)status);
						break;
					case 84:
						status = selectedAileun.DisplayDivUp();
						AddAileunLog(selectedAileun.UnitId, (int)status);
						break;
					default:
						return false;
					}
				}
			}
			catch (AggregateException allEx) {
				foreach (ConnectionException connEx in allEx.InnerExceptions) {
					AddAileunLog(selectedAileun.UnitId, (int)connEx.Type);
				}
			}
			// True for 81 to 84 even when no Aileun is selected or the call failed; 85 to 90 give
			// false, and the caller then shows a setting error.
			if (number >= 81 && number <= 84) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Custom 96 to 99 each pick a model; for these the reboot text is drawn and pushed out
		/// with RedrawDisplay before execCreateCertificationFile runs. Any other number returns
		/// false.
		/// </summary>
		private bool ChangeProduct(int number)
		{
			var exec = false;
			var command = "";
			switch (number) {
			case 96:
				command = ProductInfo.getCertifyCommand(ProductInfo.camera04Model);
				break;
			case 97:
				command = ProductInfo.getCertifyCommand(ProductInfo.camera16Model);
				break;
			case 98:
				command = ProductInfo.getCertifyCommand(ProductInfo.camera36Model);
				break;
			case 99:
				command = ProductInfo.getCertifyCommand(ProductInfo.camera99Model);
				break;
			}
			if (command.Length > 0) {
				exec = true;
				var text = new DisplayText("aa", 0, langMessage.rebootStr, langMessage.emptyStr, "");
				dispDrv.DrawDisplay(text);
				dispDrv.RedrawDisplay();
				ProductInfo.execCreateCertificationFile(command, true);
			}
			return exec;
		}
		//  
		// * 選択カメラ切替え
		// * <param name="cacmeraNo">カメラ番号</param>
		//  
		private void ChangeSelecetedCameta(int cacmeraNo)
		{
			// A positive number tries to switch; 0 is a setting error; -1 (nothing typed) only
			// clears the action text and the number.
			if (cacmeraNo > 0) {
				try {
					ClearStatusMessage();
					if (SelectCamera(cacmeraNo) == false) {
						SetStatusMssage(langMessage.statusSettingErrorStr);
					}
				} catch (Exception ex) {
					Console.WriteLine(ex);
				}
			}else if(cacmeraNo == 0) {
				SetStatusMssage(langMessage.statusSettingErrorStr);
			}
			ClearActionMssage();
			ClearSelectedNumber();
		}

		//  
		// * アクションハンドラ群
		//  
		private ActionHandler StateNormalAction(EventData ev)
		{
			// The normal state: digits build the two-digit number, and the function keys act on
			// it. Returning the self delegate keeps this state.
			ActionHandler nextAction = new ActionHandler(StateNormalAction);
			int selectNumber = GetSelectedNumber();
			switch (ev.Name) {
			case EventName.KeyEvent0:
			case EventName.KeyEvent1:
			case EventName.KeyEvent2:
			case EventName.KeyEvent3:
			case EventName.KeyEvent4:
			case EventName.KeyEvent5:
			case EventName.KeyEvent6:
			case EventName.KeyEvent7:
			case EventName.KeyEvent8:
			case EventName.KeyEvent9:
				// Digits act only on a press; releases are ignored.
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					SetNumberMessage((int)ev.Name);
					ClearActionMssage();
				}
				break;
			case EventName.KeyEventClear:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					ClearSelectedNumber();
					ClearActionMssage();
				}
				break;
			case EventName.KeyEventAutoFocus:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					SetAutoFocus();
					ClearSelectedNumber();
					ClearActionMssage();
				}
				break;
			case EventName.KeyEventFocusFar:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					// Manual focus is set first, then the move starts, and the focus state takes
					// over until the key is released.
					SetManualFocus();
					FocusFar();
					nextAction = StateFocusAction;
				}
				else if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.released) {
					FocusStop();
				}
				ClearSelectedNumber();
				ClearActionMssage();
				break;
			case EventName.EventChangeCamera:
				// A remote camera change uses the number from the event, not the typed one.
				selectNumber = (int)ev.data;
				ChangeSelecetedCameta(selectNumber);
				break;
			case EventName.KeyEventFocusNear:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					SetManualFocus();
					FocusNear();
					nextAction = StateFocusAction;
				}
				else if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.released) {
					FocusStop();
				}
				ClearSelectedNumber();
				ClearActionMssage();
				break;
			case EventName.KeyEventPresetMove:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					// Preset 00 is allowed here; with no number typed, the action text is only
					// cleared.
					if (numberMessage.Length > 0 && selectNumber >= 0) {
						if (MovePresetPosition(selectNumber)) {
							SetActionMssage(langMessage.movePresetStr + numberMessage);
						}
					}
					else {
						ClearActionMssage();
					}
					ClearSelectedNumber();
				}
				break;
			case EventName.KeyEventPresetSet:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					// Storing a preset needs a number above 0 and goes through the password
					// screen, which returns to normal after 60 s without a key.
					if (selectNumber > 0) {
						nextAction = StatePasswordAction;
						passwordMessage = langMessage.inputPasswordStr;
						ClearActionMssage();
						curDisplayHandler = DrawPasswordDisplay;
						SetAutoTransTimer(60000);
					}
					else {
						// 00 is a setting error; with no number, this just clears.
						if(selectNumber == 0) {
							SetStatusMssage(langMessage.statusSettingErrorStr);
						}
						ClearActionMssage();
						ClearSelectedNumber();
					}
				}
				break;
			case EventName.KeyEventCamera:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					ChangeSelecetedCameta(selectNumber);
				}
				break;
			case EventName.KeyEventCustom:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					ClearActionMssage();
					// Custom numbers are routed by range: 1-80 camera command, 81-90 Aileun, 91-99
					// unit info or model change, 0 the C00 macro. The typed number has at most two
					// digits, so nothing above 99 reaches here.
					if (selectNumber > 0) {
						if (selectNumber <= 80) {
							if (ExecCameraCustomCommand(selectNumber)) {
								SetActionMssage(langMessage.doCustumCommandStr + numberMessage);
							}
						}
						else if (selectNumber <= 90) {
							// 実行
							if (AileunCustomCommand(selectNumber)) {
								SetActionMssage(langMessage.doCustumCommandStr + numberMessage);
							}
							else {
								SetStatusMssage(langMessage.statusSettingErrorStr);
							}
						}
						else if (selectNumber <= 99) {
							// A non-empty info list moves to StateCustom9xAction, which shows the
							// first screen when the 1 s auto-transition timer fires.
							unitInfoList = GetUnitInfo(selectNumber);
							if (unitInfoList.Count > 0) {
								nextAction = StateCustom9xAction;
								ClearStatusMessage();
								SetActionMssage(langMessage.doCustumCommandStr + numberMessage);
								SetAutoTransTimer(1000);
							}else if(product.enableModelChage) {
								if (!ChangeProduct(selectNumber)) {
									SetStatusMssage(langMessage.statusSettingErrorStr);
								}
							}
							else {
								SetStatusMssage(langMessage.statusSettingErrorStr);
							}
						}
					}else if (selectNumber == 0) {
						if (configFiles.isC00MacroAction) {
							SetActionMssage(langMessage.doCustumCommandStr + numberMessage);
							nextAction = StateCustom00Action;
							// Looks up macro "0"; the macro state then waits for the finish event.
							ExecMacroCommand(c00List[selectNumber.ToString()]);
						}
						else {
							SetStatusMssage(langMessage.statusSettingErrorStr);
						}
					}
					ClearSelectedNumber();
				}
				break;
			case EventName.EventPTZ:
				int[] jVal = (int[])ev.data;
				// The PTZ mutex is held for the whole move; if the joystick thread holds it, this
				// sample is dropped.
				if (ptzMutex.WaitOne(0)) {
					Task<bool> task = movePtz(jVal);
					task.Wait();
					// A sent command switches to StatePtzAction, which stays until the stored
					// speeds are all zero.
					if (task.Result) {
						// ステートを変更する
						nextAction = StatePtzAction;
					}
					ptzMutex.ReleaseMutex();
				}
				ClearSelectedNumber();
				ClearActionMssage();
				break;
			case EventName.TimerEventActionDisplay:
				// The action timer has fired, so the action text and the typed number are cleared
				// together.
				actionTimeoutTimer.Stop();
				ClearActionMssage();
				ClearSelectedNumber();
				break;
			case EventName.TimerEventStatusDisplay:
				statusTimeoutTimer.Stop();
				ClearStatusMessage();
				break;
			case EventName.EventHTTPResponse:
				// Status text posted by the macro task's HTTP results.
				SetStatusMssage(ev.data as string);
				break;
			}
			return nextAction;
		}

		/// <summary>
		/// The PTZ state ignores keys and timers other than the status timer; it returns to normal
		/// once the stored speed is all zero, checked after each PTZ event and after each posted
		/// HTTP response.
		/// </summary>
		private ActionHandler StatePtzAction(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StatePtzAction);
			switch (ev.Name) {
			case EventName.KeyEvent0:
			case EventName.KeyEvent1:
			case EventName.KeyEvent2:
			case EventName.KeyEvent3:
			case EventName.KeyEvent4:
			case EventName.KeyEvent5:
			case EventName.KeyEvent6:
			case EventName.KeyEvent7:
			case EventName.KeyEvent8:
			case EventName.KeyEvent9:
				break;
			case EventName.KeyEventAutoFocus:
				break;
			case EventName.KeyEventFocusFar:
				break;
			case EventName.KeyEventFocusNear:
				break;
			case EventName.KeyEventPresetMove:
				break;
			case EventName.KeyEventPresetSet:
				break;
			case EventName.KeyEventCamera:
				break;
			case EventName.KeyEventCustom:
				break;
			case EventName.EventPTZ:
				int[] jVal = (int[])ev.data;
				if (ptzMutex.WaitOne(0)) {
					Task<bool> task = movePtz(jVal);
					task.Wait();
					// The check uses curPtzSpeed, so a dropped or unchanged sample keeps the
					// state.
					if (isPtzAllStop()) {
						nextAction = StateNormalAction;
					}
					ptzMutex.ReleaseMutex();
				}
				break;
			case EventName.TimerEventActionDisplay:
				break;
			case EventName.TimerEventStatusDisplay:
				statusTimeoutTimer.Stop();
				ClearStatusMessage();
				break;
			case EventName.EventHTTPResponse:
				SetStatusMssage(ev.data as string);
				if (isPtzAllStop()) {
					nextAction = StateNormalAction;
				}
				break;
			}
			return nextAction;
		}

		/// <summary>
		/// While a focus key is held, presses keep arriving from the repeat timer and restart the
		/// move; a release stops it and returns to normal. Other keys and PTZ events are ignored.
		/// </summary>
		private ActionHandler StateFocusAction(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StateFocusAction);
			switch (ev.Name) {
			case EventName.KeyEventFocusFar:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					FocusFar();
				}
				else if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.released) {
					FocusStop();
					nextAction = StateNormalAction;
				}
				ClearSelectedNumber();
				ClearActionMssage();
				break;
			case EventName.KeyEventFocusNear:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					FocusNear();
				}
				else if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.released) {
					FocusStop();
					nextAction = StateNormalAction;
				}
				ClearSelectedNumber();
				ClearActionMssage();
				break;
			case EventName.TimerEventActionDisplay:
				actionTimeoutTimer.Stop();
				ClearActionMssage();
				ClearSelectedNumber();
				break;
			case EventName.TimerEventStatusDisplay:
				statusTimeoutTimer.Stop();
				ClearStatusMessage();
				break;
			case EventName.EventHTTPResponse:
				SetStatusMssage(ev.data as string);
				break;
			}
			return nextAction;
		}

		/// <summary>
		/// Password entry: each digit restarts the 60 s timeout and is appended to actionMessage,
		/// and the check runs once five digits are in.
		/// </summary>
		private ActionHandler StatePasswordAction(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StatePasswordAction);
			switch (ev.Name) {
			case EventName.KeyEvent0:
			case EventName.KeyEvent1:
			case EventName.KeyEvent2:
			case EventName.KeyEvent3:
			case EventName.KeyEvent4:
			case EventName.KeyEvent5:
			case EventName.KeyEvent6:
			case EventName.KeyEvent7:
			case EventName.KeyEvent8:
			case EventName.KeyEvent9:
				KeyMatrix.KeyState state = (KeyMatrix.KeyState)(ev.data);
				if (state == KeyMatrix.KeyState.pressed) {
					SetAutoTransTimer(60000);
					actionMessage += ((int)(ev.Name)).ToString();
					// The text is compared when it reaches five digits; e.g. the keys 1,2,3,4,5
					// are checked against unitSetting.Password as "12345".
					if (actionMessage.Length >= 5) {
						if (actionMessage.Equals(unitSetting.Password)) {
							ClearStatusMessage();
							// The password and waiting screens are drawn directly, because
							// SetPresetPosition blocks the loop and the per-event redraw only runs
							// afterwards.
							DrawPasswordDisplay();
							ClearActionMssage();
							DrawWaittingDisplay();
							nextAction = StateNormalAction;
							curDisplayHandler = DrawDisplay;
							// numberMessage still holds the preset number here; it is cleared only
							// after the action message has been built.
							int selectNumber = GetSelectedNumber();
							if (SetPresetPosition(selectNumber)) {
								SetActionMssage(langMessage.setPresetStr + numberMessage);
							}
						}
						else {
							// A wrong password shows the error for 1 s in
							// StatePasswordErrorAction, which then returns to normal.
							passwordMessage = langMessage.passwordErrorMsg;
							ClearActionMssage();
							SetAutoTransTimer(1000);
							nextAction = StatePasswordErrorAction;
						}
						ClearSelectedNumber();
					}
				}
				break;
			case EventName.KeyEventClear:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					// Clear with no digits typed leaves the password screen; with digits typed it
					// only wipes them.
					if (actionMessage.Equals("")) {
						nextAction = StateNormalAction;
						curDisplayHandler = DrawDisplay;
						ClearSelectedNumber();
					}
					else {
						ClearActionMssage();
					}
				}
				break;
			// 60 s without a key, or a remote camera change below, abandons the password entry.
			case EventName.TimerEventAutoTrans:
				ClearAutoTransTimer();
				ClearActionMssage();
				ClearSelectedNumber();
				nextAction = StateNormalAction;
				curDisplayHandler = DrawDisplay;
				break;
			case EventName.EventChangeCamera:
				ClearAutoTransTimer();
				ClearActionMssage();
				nextAction = StateNormalAction;
				curDisplayHandler = DrawDisplay;
				int cacmeraNo = (int)(ev.data);
				ChangeSelecetedCameta(cacmeraNo);
				break;
			}
			return nextAction;
		}

		/// <summary>
		/// Shows the error screen until the 1 s timer fires; only a camera change cuts it short,
		/// and all other events are ignored.
		/// </summary>
		private ActionHandler StatePasswordErrorAction(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StatePasswordErrorAction);
			switch (ev.Name) {
			case EventName.TimerEventAutoTrans:
				ClearAutoTransTimer();
				nextAction = StateNormalAction;
				curDisplayHandler = DrawDisplay;
				break;
			case EventName.EventChangeCamera:
				ClearAutoTransTimer();
				nextAction = StateNormalAction;
				curDisplayHandler = DrawDisplay;
				int cacmeraNo = (int)(ev.data);
				ChangeSelecetedCameta(cacmeraNo);
				break;
			}
			return nextAction;
		}

		/// <summary>
		/// Waits for the 1 s timer started by StateNormalAction, then shows the first unit-info
		/// screen and moves to StateNetInfoAction; other events are ignored meanwhile.
		/// </summary>
		private ActionHandler StateCustom9xAction(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StateCustom9xAction);
			switch (ev.Name) {
			case EventName.KeyEvent0:
			case EventName.KeyEvent1:
			case EventName.KeyEvent2:
			case EventName.KeyEvent3:
			case EventName.KeyEvent4:
			case EventName.KeyEvent5:
			case EventName.KeyEvent6:
			case EventName.KeyEvent7:
			case EventName.KeyEvent8:
			case EventName.KeyEvent9:
				break;
			case EventName.KeyEventAutoFocus:
				break;
			case EventName.KeyEventFocusFar:
				break;
			case EventName.KeyEventFocusNear:
				break;
			case EventName.KeyEventPresetMove:
				break;
			case EventName.KeyEventPresetSet:
				break;
			case EventName.KeyEventCamera:
				break;
			case EventName.KeyEventCustom:
				break;
			case EventName.EventPTZ:
				break;
			case EventName.TimerEventAutoTrans:
				ClearActionMssage();
				ClearAutoTransTimer();
				nextAction = StateNetInfoAction;
				curDisplayHandler = DrawNetInfoDisplay;
				// The list is not empty here, because StateNormalAction enters this state only
				// when GetUnitInfo returned screens.
				curUnitInfoText = unitInfoList[0];
				unitInfoList.RemoveAt(0);
				break;
			case EventName.TimerEventStatusDisplay:
				break;
			case EventName.EventHTTPResponse:
				break;
			}
			return nextAction;
		}
		/// <summary>
		/// While the C00 macro runs, Clear requests cancellation and the state stays until the task
		/// posts EventFinishMacro; status events from the macro are still shown.
		/// </summary>
		private ActionHandler StateCustom00Action(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StateCustom00Action);
			switch (ev.Name) {
			case EventName.KeyEventClear:
				cancellationToken?.Cancel();
				break;
			case EventName.EventHTTPResponse:
				SetStatusMssage(ev.data as string);
				break;
			case EventName.TimerEventActionDisplay:
				break;
			case EventName.TimerEventStatusDisplay:
				statusTimeoutTimer.Stop();
				ClearStatusMessage();
				break;
			case EventName.EventFinishMacro:
				// The finished macro's source is disposed and cleared; ExecMacroCommand creates a
				// new one for the next macro.
				cancellationToken.Dispose();
				cancellationToken = null;
				Console.WriteLine("dispose cancellationToken");
				ClearActionMssage();
				nextAction = StateNormalAction;
				break;
			}
			return nextAction;
		}
		/// <summary>
		/// Steps through the unit-info screens with the Custom key; Custom after the last screen,
		/// or Clear at any time, returns to normal.
		/// </summary>
		private ActionHandler StateNetInfoAction(EventData ev)
		{
			ActionHandler nextAction = new ActionHandler(StateNetInfoAction);
			switch (ev.Name) {
			case EventName.KeyEvent0:
			case EventName.KeyEvent1:
			case EventName.KeyEvent2:
			case EventName.KeyEvent3:
			case EventName.KeyEvent4:
			case EventName.KeyEvent5:
			case EventName.KeyEvent6:
			case EventName.KeyEvent7:
			case EventName.KeyEvent8:
			case EventName.KeyEvent9:
				break;
			case EventName.KeyEventAutoFocus:
				break;
			case EventName.KeyEventFocusFar:
				break;
			case EventName.KeyEventFocusNear:
				break;
			case EventName.KeyEventPresetMove:
				break;
			case EventName.KeyEventPresetSet:
				break;
			case EventName.KeyEventCamera:
				break;
			case EventName.KeyEventCustom:
				KeyMatrix.KeyState state = (KeyMatrix.KeyState)(ev.data);
				if (state == KeyMatrix.KeyState.pressed) {
					if (unitInfoList.Count > 0) {
						curUnitInfoText = unitInfoList[0];
						unitInfoList.RemoveAt(0);
					}
					else {
						nextAction = StateNormalAction;
						curDisplayHandler = DrawDisplay;
					}
				}
				break;
			case EventName.KeyEventClear:
				if ((KeyMatrix.KeyState)(ev.data) == KeyMatrix.KeyState.pressed) {
					nextAction = StateNormalAction;
					curDisplayHandler = DrawDisplay;
				}
				break;
			case EventName.EventPTZ:
				break;
			case EventName.TimerEventActionDisplay:
				break;
			case EventName.TimerEventStatusDisplay:
				break;
			case EventName.EventHTTPResponse:
				break;
			}
			return nextAction;
		}
	}
}
