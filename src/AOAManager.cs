/*
 * Finds an Android device on USB, switches it into accessory mode if needed, and opens bulk
 * endpoints so UTF-8 text can be sent to it. Connect scans the device list. A device that already
 * has an accessory PID is opened through TryOpenRegistryDevice, which tears down the old session
 * and then calls SetupAOACommunication. A device with PID 0x4EE8 is probed and sent identity
 * strings and a start request by SwitchToAOAMode, which polls for the re-enumerated device and
 * calls Connect again, or hands the search to a one-second timer. The device, writer and reader
 * live in Global.Current and are shared with SendData, which reconnects on demand, and every step
 * reports into a capped history through AddLog.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

namespace AOA
{
    public class AOAManager
    {
        /// <summary>
        /// Guard for the mode switch: it is set to 1 before a switch and reset to 0 when the switch
        /// fails or an accessory device is found. While it is 1, Connect skips devices with PID
        /// 0x4EE8.
        /// </summary>
        private static int switchAttempt = 0;
        /// <summary>
        /// Serializes the reconnect paths in SendData so concurrent callers do not both run Connect
        /// or SetupAOACommunication; Connect and Timer_Tick do not take this lock themselves.
        /// </summary>
        static object _lock = new object();

        /// <summary>
        /// Static field initializers run before this constructor body wherever they appear in the
        /// class, so the timer declared near the end of the class already exists here.
        /// </summary>
        static AOAManager()
        {
            timer.Interval = 1000;
            timer.Tick += Timer_Tick;
        }

        public static void Connect()
        {
            // Stops any running poll so that ticks pause while this scan runs; a scan that ends in
            // a switch can start the timer again.
            try
            {
                if (timer != null)
                {
                    try
                    {
                        timer.Stop();
                    }
                    catch { }
                }
            }
            catch { }

            // 안드로이드 연결 시도
            AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
            // If no device qualifies, Connect returns without touching Global.Current. The loop
            // stops early only when an accessory-mode device opens.
            foreach (UsbRegistry infor in UsbDevice.AllDevices)
            {
                if (infor.Vid == 0x18D1)
                {
                    // 이미 AOA 모드인 경우
                    if (infor.Pid == 0x2D00 || infor.Pid == 0x2D01)
                    {
                        AddLog(DateTime.Now.ToString() + string.Format("{0}", infor.Pid) + Environment.NewLine);
                        // If opening fails, the loop moves on to the next device instead of
                        // returning.
                        if (TryOpenRegistryDevice(infor))
                        {
                            return;
                        }
                    }
                    // AOA 모드로 전환이 필요한 경우
                    else if (infor.Pid == 0x4EE8)
                    {
                        // Only the first pass after a reset performs a switch. For example, a
                        // Connect during a switch whose device has not yet reappeared sees 1 here
                        // and leaves this device alone.
                        if (switchAttempt == 0)
                        {
                            switchAttempt++;

                            if (infor == null)
                            {
                                AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                                return;
                            }

                            AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                            try
                            {
                                UsbDevice androidDevice;
                                // An open failure or an exception resets the guard so the next
                                // Connect can retry the switch.
                                if (infor.Open(out androidDevice))
                                {
                                    // The protocol version is only logged; the switch goes ahead
                                    // whatever CheckAOAProtocol reports.
                                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);

                                    // AOA 프로토콜 확인
                                    CheckAOAProtocol(androidDevice);

                                    // AOA 모드 전환
                                    SwitchToAOAMode(androidDevice);

                                    // 현재 장치는 모드 전환 후 닫기
                                    androidDevice.Close();
                                }
                                else
                                {
                                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                                    switchAttempt = 0;
                                }
                            }
                            catch (Exception ex)
                            {
                                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
                                switchAttempt = 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases interface 0, closes the old device and exits the library, each in its own try
        /// so that one failing step does not skip the others. Returns true whenever Open succeeds,
        /// even if the endpoint setup that follows fails and only logs.
        /// </summary>
        private static bool TryOpenRegistryDevice(UsbRegistry usbRegistry)
        {
            try
            {
                if (Global.Current.aoaDevice != null)
                {
                    IUsbDevice wholeDevice = Global.Current.aoaDevice as IUsbDevice;
                    if (wholeDevice != null)
                    {
                        wholeDevice.ReleaseInterface(0);
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (Global.Current.aoaDevice != null)
                {
                    Global.Current.aoaDevice.Close();
                }
            }
            catch
            {
            }

            try
            {
                UsbDevice.Exit();
            }
            catch
            {
            }

            try
            {
                UsbDevice androidDevice;
                
                AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                // 새 장치 열기 시도
                if (usbRegistry.Open(out androidDevice))
                {
                    // Stored before SetupAOACommunication because that method reads the device
                    // from Global.Current.
                    Global.Current.aoaDevice = androidDevice;
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);

                    // 장치가 열리면 즉시 인터페이스 설정
                    SetupAOACommunication();
                    return true;
                }
                else
                {
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    return false;
                }
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
                return false;
            }
        }
        /// <summary>
        /// Sends a vendor IN request that expects a 2-byte reply. A failed transfer or an exception
        /// is only logged, and nothing is returned to the caller.
        /// </summary>
        private static void CheckAOAProtocol(UsbDevice androidDevice)
        {
            try
            {
                UsbSetupPacket usbSetupPacket = new UsbSetupPacket(
                    (byte)UsbCtrlFlags.Direction_In | (byte)UsbCtrlFlags.RequestType_Vendor,
                    0x33,  // ACCESSORY_GET_PROTOCOL
                    0, 0, 2
                );

                byte[] protocolVersion = new byte[2];
                int lengthTransferred;

                bool result = androidDevice.ControlTransfer(
                    ref usbSetupPacket,
                    protocolVersion,
                    2,
                    out lengthTransferred
                );

                if (result)
                {
                    // The reply is little-endian, so bytes {0x02, 0x00} give version 2.
                    short version = (short)(protocolVersion[0] | (protocolVersion[1] << 8));
                    AddLog(DateTime.Now.ToString() + string.Format("{0}", version) + Environment.NewLine);
                }
                else
                {
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Sends six identity strings with indexes 0 to 5, then the start request. The results of
        /// SendString are ignored, so a string that fails to send does not stop the start request.
        /// </summary>
        private static void SwitchToAOAMode(UsbDevice androidDevice)
        {
            try
            {
                // AOA 문자열 정보 정의
                string manufacturer = "BrameVoMakeLab";     // 제조사
                string modelName = "AndroidWebsocFor";          // 모델명
                string description = "BrameVo";           // 설명
                string version = "1.0.0";                 // 버전
                string uri = "https://accessory.example";    // URI
                string serialNumber = "HMY1057";     // 시리얼 번호

                // AOA 문자열 전송 (ACCESSORY_SEND_STRING)
                SendString(androidDevice, 0x34, 0, manufacturer);
                SendString(androidDevice, 0x34, 1, modelName);
                SendString(androidDevice, 0x34, 2, description);
                SendString(androidDevice, 0x34, 3, version);
                SendString(androidDevice, 0x34, 4, uri);
                SendString(androidDevice, 0x34, 5, serialNumber);

                AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);

                // AOA 모드 전환 명령 (ACCESSORY_START)
                UsbSetupPacket usbSetupPacket = new UsbSetupPacket(
                    (byte)UsbCtrlFlags.Direction_Out | (byte)UsbCtrlFlags.RequestType_Vendor,
                    0x35,  // ACCESSORY_START
                    0, 0, 0
                );

                // A null buffer with length 0 makes this a request with no data stage.
                bool result = androidDevice.ControlTransfer(
                    ref usbSetupPacket,
                    null,
                    0,
                    out int lengthTransferred
                );

                if (result)
                {
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);

                    // AOA 모드로 전환된 장치를 찾기 위해 잠시 대기
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    int retryCount = 0;
                    const int maxRetries = 5;

                    // retryCount runs from 0 to 5, which allows up to six scans with a one-second
                    // sleep after each miss, about six seconds that block the calling thread. If
                    // the device never appears, the timer takes over the search and switchAttempt
                    // stays 1.
                    while (retryCount <= maxRetries)
                    {
                        // 새로운 AOA 장치 찾기
                        foreach (UsbRegistry infor in UsbDevice.AllDevices)
                        {
                            if (infor.Vid == 0x18D1 && (infor.Pid == 0x2D00 || infor.Pid == 0x2D01))
                            {
                                // The timer is stopped and the guard reset before Connect
                                // re-enters, so Connect finds the new accessory-PID device and
                                // opens it through TryOpenRegistryDevice.
                                timer.Stop();
                                AddLog(DateTime.Now.ToString() + string.Format("{0}", infor.Pid) + Environment.NewLine);
                                switchAttempt = 0;
                                Connect();
                                return;
                            }
                        }

                        AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                        Thread.Sleep(1000); // 1초 대기
                        retryCount++;
                    }

                    // 늦게 돌아오는 장치는 타이머로 계속 찾기
                    timer.Start();
                }
                else
                {
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    // The start request failed, so the guard is reset to allow another switch
                    // attempt.
                    switchAttempt = 0;
                }
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
                switchAttempt = 0;
            }
        }

        /// <summary>
        /// Runs the same check as the poll loop in SwitchToAOAMode. It logs a miss every second
        /// until an accessory device appears, then stops the timer and reconnects.
        /// </summary>
        private static void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // 새로운 AOA 장치 찾기
                foreach (UsbRegistry infor in UsbDevice.AllDevices)
                {
                    if (infor.Vid == 0x18D1 && (infor.Pid == 0x2D00 || infor.Pid == 0x2D01))
                    {
                        timer.Stop();
                        AddLog(DateTime.Now.ToString() + string.Format("{0}", infor.Pid) + Environment.NewLine);
                        switchAttempt = 0;
                        Connect();
                        return;
                    }
                }

                AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Sets configuration 1 and claims interface 0 only when the device is an IUsbDevice; other
        /// devices go straight to opening endpoints. The new writer and reader replace the previous
        /// ones in Global.Current. An exception is logged and leaves whatever was assigned before
        /// the failure.
        /// </summary>
        private static void SetupAOACommunication()
        {
            try
            {
                // Windows에서 libusb 인터페이스 클레임
                IUsbDevice wholeDevice = Global.Current.aoaDevice as IUsbDevice;
                if (wholeDevice != null) wholeDevice.SetConfiguration(1);
                if (wholeDevice != null) wholeDevice.ClaimInterface(0);

                // Bulk 전송 엔드포인트 열기
                Global.Current.writer = Global.Current.aoaDevice.OpenEndpointWriter(WriteEndpointID.Ep01);  // EP 0x01 OUT
                Global.Current.reader = Global.Current.aoaDevice.OpenEndpointReader(ReadEndpointID.Ep02);   // EP 0x82 IN

                AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// A null or empty value sends nothing and reports true. wLength is the UTF-8 byte count,
        /// the same as data.Length; for example "1.0.0" gives 5. wIndex selects which identity
        /// string this is.
        /// </summary>
        private static bool SendString(UsbDevice androidDevice, byte request, int index, string value)
        {
            if (string.IsNullOrEmpty(value))
                return true;

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(value);

                UsbSetupPacket usbSetupPacket = new UsbSetupPacket(
                    (byte)UsbCtrlFlags.Direction_Out | (byte)UsbCtrlFlags.RequestType_Vendor,
                    request,
                    0,
                    (short)index,
                    (short)Encoding.UTF8.GetByteCount(value)  // 문자열 길이 포함
                );

                int lengthTransferred;
                return androidDevice.ControlTransfer(
                    ref usbSetupPacket,
                    data,
                    data.Length,
                    out lengthTransferred
                );
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + value + "" + ex.Message + Environment.NewLine);
                return false;
            }
        }

        /// <summary>
        /// Writes a header line, then two lines for each recognized code. The default branch also
        /// logs the raw number.
        /// </summary>
        private static void DiagnoseWin32Error(int win32Error)
        {
            AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);

            switch (win32Error)
            {
                case 31: // ERROR_GEN_FAILURE
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;

                case 5: // ERROR_ACCESS_DENIED
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;

                case 30:
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;

                case 6: // ERROR_INVALID_HANDLE
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;

                case 995: // ERROR_OPERATION_ABORTED
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;

                case 121: // ERROR_SEM_TIMEOUT
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;

                default:
                    AddLog(DateTime.Now.ToString() + string.Format("{0}", win32Error) + Environment.NewLine);
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    break;
            }
        }

        /// <summary>
        /// Each check is repeated inside the lock, so a thread that waited sees the reconnect
        /// another thread already did. If Connect finds no device, aoaDevice stays null, the IsOpen
        /// check below throws, and the catch logs the error without sending anything.
        /// </summary>
        public static void SendData(string msg)
        {
            try
            {
                byte[] arrayBuf_Tx = Encoding.UTF8.GetBytes(msg);


                if (Global.Current.aoaDevice == null)
                {
                    lock (_lock)
                    {
                        if (Global.Current.aoaDevice == null)
                        {
                            Connect();
                        }
                    }
                }

                if (Global.Current.writer == null)
                {
                    lock (_lock)
                    {
                        if (Global.Current.writer == null)
                        {
                            Connect();
                        }
                    }
                }

                if (Global.Current.aoaDevice.IsOpen == false || Global.Current.aoaDevice.UsbRegistryInfo.IsAlive == false)
                {
                    lock (_lock)
                    {
                        if (Global.Current.aoaDevice.IsOpen == false || Global.Current.aoaDevice.UsbRegistryInfo.IsAlive == false)
                        {
                            Connect();
                        }
                    }
                }

                // A disposed writer is rebuilt on the device that is already open, without
                // rescanning.
                if (Global.Current.writer.IsDisposed == true)
                {
                    lock (_lock)
                    {
                        if (Global.Current.writer.IsDisposed == true)
                        {
                            SetupAOACommunication();
                        }
                    }
                }

                // Bulk 엔드포인트 유효성 확인
                if (Global.Current.writer.IsDisposed == true)
                {
                    // If the rebuild left the writer disposed, setup runs once more and the method
                    // returns, so this message is not sent.
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                    SetupAOACommunication();
                    return;
                }

                // 실제 데이터 전송
                if (Global.Current.aoaDevice.IsOpen && Global.Current.aoaDevice.UsbRegistryInfo.IsAlive)
                {
                    AddLog(DateTime.Now.ToString() + "" + msg + Environment.NewLine);

                    // Uses a 5000 ms timeout. bytesWritten is not compared with the buffer length,
                    // so only the returned code decides what is logged.
                    var errorCode = Global.Current.writer.Write(arrayBuf_Tx, 5000, out int bytesWritten);

                    // Win32 오류인 경우 Win32 오류 코드 확인
                    if (errorCode == ErrorCode.Success || errorCode == ErrorCode.None)
                    {
                    }
                    else if ((int)errorCode == -16367)
                    {
                        // Only for this particular code is the last Win32 error read and turned
                        // into log lines.
                        int win32Error = Marshal.GetLastWin32Error();
                        DiagnoseWin32Error(win32Error);
                    }
                    else
                    {
                        AddLog(DateTime.Now.ToString() + string.Format("{0}", errorCode) + Environment.NewLine);
                    }
                }
                else
                {
                    AddLog(DateTime.Now.ToString() + "" + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                AddLog(DateTime.Now.ToString() + "" + ex.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// A Windows Forms timer, so its Tick events are raised through a message loop rather than
        /// on a pool thread.
        /// </summary>
        static System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Entries are added at the front, newest first. The history is trimmed to its first 8000
        /// characters before the insert, which drops the oldest text, so its length stays at most
        /// 8000 plus one entry; for example, 8050 characters become 8000, then a 40-character entry
        /// makes 8040. Exceptions are swallowed, so logging never throws to callers.
        /// </summary>
        private static void AddLog(string s)
        {
            try
            {
                if (Global.Current.AOAHistory.Length < 8000)
                {

                }
                else
                {
                    Global.Current.AOAHistory = Global.Current.AOAHistory.Substring(0, 8000);
                }
                Global.Current.AOAHistory = Global.Current.AOAHistory.Insert(0, s);
            }
            catch (Exception)
            {
            }
        }
    }
}
