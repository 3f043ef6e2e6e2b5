/*
 * Finds devices on serial ports whose unit-ID reply is "1031" and rewrites their flash from a
 * fixed list of Intel HEX files, all inside the application constructor before any window opens.
 * Candidate ports come from a port given at startup or from a registry scan by USB VID and PID.
 * Each candidate is probed with framed get requests, and the matches become MonitorInfo records
 * and port/serial lookup maps. Every exchange uses one frame layout, built by CreateSetMessage or
 * CreateGetMessage and parsed by GetMessage, which drops replies to other commands. Flashing is
 * program mode on plus erase, then one write-flash request per data record with each reply
 * awaited, then program mode off; in single mode this goes through the shared port field, in all
 * mode each device gets its own thread and SerialPort. Results are printed as console lines
 * starting with "OK:" or "ERR:".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using System.Threading;

namespace BTFlasher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// One detected device: the port it answered on and the digits-only serial it reported,
        /// which is empty when the serial request got no reply.
        /// </summary>
        public class MonitorInfo
        {
            public string portName { get; set; }
            public string serialNumber { get; set; }
            public bool isAvailable { get; set; }

            public MonitorInfo(string portName, string serialNumber)
            {
                this.portName = portName;
                this.serialNumber = serialNumber;
                this.isAvailable = true;
            }
        }

        /// <summary>
        /// Bytes in a frame besides its payload: nine header bytes (SOH, two length bytes, command,
        /// read/write flag, four network-ID bytes) plus a two-byte checksum. A get request is
        /// exactly this size, and a reply's payload length is its total length minus 11.
        /// </summary>
        const int MESSAGE_OVERHEAD_SIZE = 11;

        /// <summary>
        /// Port used by the overloads that take no SerialPort argument. OpenSelectedPort sets it in
        /// single mode, and Get1031PortsFromList sets it only while probing; when it is null those
        /// overloads send nothing and return null or empty.
        /// </summary>
        SerialPort port;
        string portName;
        bool isPortAvailable;
        List<string> listComports;

        /// <summary>
        /// Flashed in this order. Each file is read twice per run, once to count data records and
        /// once to send them. The names are relative, so they resolve against the process's current
        /// directory.
        /// </summary>
        string[] upgradeFilenames = new string[]
        {
            "RN487x_v1.40_070919.H00.hex",
            "RN487x_v1.40_070919.H01.hex",
            "RN487x_v1.40_070919.H02.hex",
            "RN487x_v1.40_070919.H03.hex"
        };

        /// <summary>
        /// Copied into bytes 5 to 8 of every outgoing frame; no code in this class assigns it after
        /// its declaration.
        /// </summary>
        byte[] NETWORK_ID = new byte[4];

        /// <summary>
        /// Start-of-frame marker at byte 0; GetMessage discards incoming bytes until it sees this
        /// value.
        /// </summary>
        const byte SOH = 0xAA;
        const byte COMMAND_POSITION = 3;
        /// <summary>
        /// Byte 4 of a frame holds WRITE_COMMAND for set messages and READ_COMMAND for get
        /// messages.
        /// </summary>
        const byte WRITE_COMMAND = 0x00;
        const byte READ_COMMAND = 0x99;
        const byte commandBluetoothEraseFlash = 0x54;
        const byte commandBluetoothWriteFlash = 0x55;
        const byte commandBluetoothProgramMode = 0x56;
        const byte commandUnitID = 0x20;
        const byte commandSerialNumber = 0x21;
        const bool SkipFlashForTesting = false;

        /// <summary>Command-line arguments.</summary>
        public static string[] StartupArgs { get; internal set; }

        /// <summary>Optional COM port to probe instead of scanning the registry.</summary>
        internal static string StartupOptionalPort { get; set; }

        /// <summary>When set, every detected device is flashed, not just the first one found.</summary>
        internal static bool StartupAllMode { get; set; }

        /// <summary>COM port → serial string (as from GetSerialNumber).</summary>
        readonly Dictionary<string, string> portToSerial = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Serial string → COM port.</summary>
        readonly Dictionary<string, string> serialToPort = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds both lookup maps from the detection result. A null serial is stored as an empty
        /// string in portToSerial, and devices with no serial are left out of serialToPort. If two
        /// ports report the same serial, the later one in the list wins that entry. Keys compare
        /// case-insensitively.
        /// </summary>
        void BuildSerialPortMaps(List<MonitorInfo> monitors)
        {
            portToSerial.Clear();
            serialToPort.Clear();
            if (monitors == null)
                return;
            foreach (var m in monitors)
            {
                if (!String.IsNullOrEmpty(m.portName))
                    portToSerial[m.portName] = m.serialNumber ?? String.Empty;
                if (!String.IsNullOrEmpty(m.serialNumber))
                    serialToPort[m.serialNumber] = m.portName;
            }
        }

        /// <summary>Controller serial string for this COM, or empty. No device I/O.</summary>
        string GetSerialByComPort(string portName)
        {
            // Null, empty and unknown port names all give an empty string, so callers can't tell
            // an unknown port from one whose device gave no serial.
            if (String.IsNullOrEmpty(portName))
                return string.Empty;
            string sn;
            if (!portToSerial.TryGetValue(portName, out sn))
                return string.Empty;
            return sn;
        }

        /// <summary>COM for that serial, or empty. No device I/O.</summary>
        string GetComPortBySerial(string serialNumber)
        {
            // Same contract as GetSerialByComPort in the other direction: empty input or an
            // unknown serial returns an empty string.
            if (String.IsNullOrEmpty(serialNumber))
                return string.Empty;
            string com;
            if (!serialToPort.TryGetValue(serialNumber, out com))
                return string.Empty;
            return com;
        }

        /// <summary>
        /// Detection, flashing and Shutdown all happen here, so StartupOptionalPort and
        /// StartupAllMode must be set before App is created. Each return path calls Shutdown.
        /// </summary>
        public App()
        {
            Console.WriteLine("OK: Start");

            string optionalPortArg = StartupOptionalPort;
            bool isAllMode = StartupAllMode;
            List<string> portsToTry;
            // A port given at startup is probed alone; otherwise every present port registered
            // under the VID/PID pair is tried.
            if (!String.IsNullOrEmpty(optionalPortArg))
            {
                portsToTry = new List<string>();
                portsToTry.Add(optionalPortArg);
            }
            else
            {
                portsToTry = ComPortNames("2047", "03ED");
            }

            List<MonitorInfo> monitors = Get1031PortsFromList(portsToTry, isAllMode);

            // No port answered with unit ID "1031", so the run ends before any erase or flash.
            if (monitors == null || monitors.Count == 0)
            {
                Console.WriteLine("ERR: 1028XP not found");
                Shutdown();
                return;
            }

            BuildSerialPortMaps(monitors);

            // All mode: one thread per detected device, each with its own SerialPort, so no thread
            // touches the shared port field. failedPort keeps only the first failing port and is
            // written under lockObj.
            if (isAllMode)
            {
                Console.WriteLine("OK: Factory log begin " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                List<Thread> threads = new List<Thread>();
                string failedPort = null;
                object lockObj = new object();

                foreach (var monitor in monitors)
                {
                    // The lambda captures this local, so each thread works on its own record.
                    MonitorInfo monitorCopy = monitor;
                    Thread t = new Thread(() =>
                    {
                        string p = monitorCopy.portName;
                        SerialPort sp = null;
                        try
                        {
                            sp = new SerialPort(p);
                            // Same settings as OpenSelectedPort; the 2500 ms read timeout bounds
                            // how long each write-flash request waits for its reply.
                            sp.ReadTimeout = 2500;
                            sp.WriteTimeout = 1000;
                            sp.BaudRate = 115200;
                            sp.Open();
                            // Reuses the serial read during detection and asks the device again
                            // only when that came back empty.
                            string sn = monitorCopy.serialNumber;
                            if (String.IsNullOrEmpty(sn))
                                sn = GetSerialNumber(sp);
                            string snLabel = String.IsNullOrEmpty(sn) ? "<unknown>" : sn;
                            string flashPreTag = p + " " + snLabel;
                            // The erase returns nothing, so only the flash result decides whether
                            // this device counts as failed.
                            EraseBluetoothFlash(sp);
                            if (!UpgradeBluetoothFlash(sp, flashPreTag))
                            {
                                // Only the first failure is kept; later failures still print their
                                // own ERR line.
                                lock (lockObj)
                                {
                                    if (failedPort == null)
                                        failedPort = p;
                                }
                                Console.WriteLine("ERR: Flash failed on " + p);
                            }
                            else
                            {
                                Console.WriteLine("OK: " + p + (String.IsNullOrEmpty(sn) ? "" : " " + sn));
                            }
                        }
                        catch (Exception exception)
                        {
                            lock (lockObj)
                            {
                                if (failedPort == null)
                                    failedPort = p;
                            }
                            Console.WriteLine("ERR: " + p + " " + exception.Message);
                        }
                        finally
                        {
                            // Errors while closing are ignored, so a device that disappeared can't
                            // stop the thread from finishing.
                            try { if (sp != null && sp.IsOpen) sp.Close(); } catch { }
                        }
                    });
                    t.Start();
                    threads.Add(t);
                }

                // Waits for every device before the end of the log is printed.
                foreach (var t in threads)
                    t.Join();

                // Any failure ends the run with the log-end line but without "OK: Complete"; the
                // ERR lines already printed name the ports.
                if (failedPort != null)
                {
                    Console.WriteLine("OK: Factory log end " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    Shutdown();
                    return;
                }

                Console.WriteLine("OK: Factory log end " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine("OK: Complete");
            }
            else
            {
                // Single mode: only the first detected device is flashed, through the shared port
                // field. If OpenSelectedPort fails, port is null, the erase does nothing, and the
                // flash fails at the latest at its first data record.
                portName = monitors[0].portName;
                OpenSelectedPort();
                EraseBluetoothFlash();
                if (!UpgradeBluetoothFlash())
                {
                    Console.WriteLine("ERR: Flash failed");
                    // Closed before Shutdown so the port is released on the failure path too.
                    CloseSelectedPort();
                    Shutdown();
                    return;
                }
                Console.WriteLine("OK: Complete");
                CloseSelectedPort();
            }

            Shutdown();
        }

        /// <summary>
        /// Probes each candidate for unit ID "1031" and returns one MonitorInfo per match, in the
        /// order tried. Each port is opened, drained, queried through the shared port field and
        /// closed in finally, which also resets port to null. Ports that fail to open, time out or
        /// report another ID are skipped without a message.
        /// </summary>
        List<MonitorInfo> Get1031PortsFromList(List<string> portsToTry, bool isAllMode)
        {
            List<MonitorInfo> list = new List<MonitorInfo>();
            byte[] buf = new byte[256];
            foreach (string pn in portsToTry)
            {
                SerialPort sp = null;
                try
                {
                    sp = new SerialPort(pn);
                    // A 10 ms timeout turns the next Read into a short drain of bytes already
                    // waiting; with nothing waiting it throws TimeoutException and the probe
                    // carries on in the catch below.
                    sp.ReadTimeout = 10;
                    sp.WriteTimeout = 1000;
                    sp.BaudRate = 115200;
                    if (!sp.IsOpen)
                        sp.Open();
                    // Discards up to 256 waiting bytes so they don't come ahead of the unit-ID
                    // reply.
                    sp.Read(buf, 0, 256);
                    // Longer timeout for the real request: GetMessage gives up and returns null
                    // after 5 s without data.
                    sp.ReadTimeout = 5000;
                    // GetString(byte) talks through the port field, so it must point at this port
                    // during the probe.
                    port = sp;
                    if (GetString(commandUnitID) == "1031")
                    {
                        string sn = GetSerialNumber(sp);
                        list.Add(new MonitorInfo(pn, sn));
                        // The message differs by mode: all mode prints port and serial, and single
                        // mode prints only the ID here but the port and ID in the timeout path
                        // below.
                        if (isAllMode)
                            Console.WriteLine("OK: " + pn + (String.IsNullOrEmpty(sn) ? " " + "<unknown>" : " " + sn));
                        else
                            Console.WriteLine("OK: 1031");
                    }
                }
                catch (TimeoutException)
                {
                    // Usual path: the drain read timed out because nothing was waiting, and the
                    // same probe runs on the still-open port. Any exception here skips the port.
                    try
                    {
                        if (sp != null)
                            sp.ReadTimeout = 5000;
                        port = sp;
                        if (GetString(commandUnitID) == "1031")
                        {
                            string sn = GetSerialNumber(sp);
                            list.Add(new MonitorInfo(pn, sn));
                            if (isAllMode)
                                Console.WriteLine("OK: " + pn + (String.IsNullOrEmpty(sn) ? " " + "<unknown>" : " " + sn));
                            else
                                Console.WriteLine("OK: " + pn + " " + "1031");
                        }
                    }
                    catch { }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Cleared before closing so no later call goes through a probe port.
                    port = null;
                    try { sp?.Close(); } catch { }
                }
            }
            return list;
        }

        /// <summary>
        /// Repeats the constructor's detection and records whether any device was found, plus the
        /// first one's port name; it leaves no port open.
        /// </summary>
        bool CheckForCOMPort()
        {
            string optionalPortArg = StartupOptionalPort;
            bool isAllMode = StartupAllMode;
            List<string> portsToTry;
            if (!String.IsNullOrEmpty(optionalPortArg))
            {
                portsToTry = new List<string>();
                portsToTry.Add(optionalPortArg);
            }
            else
            {
                portsToTry = ComPortNames("2047", "03ED");
            }

            List<MonitorInfo> monitors = Get1031PortsFromList(portsToTry, isAllMode);

            isPortAvailable = monitors != null && monitors.Count > 0;

            if (isPortAvailable)
                portName = monitors[0].portName;

            return isPortAvailable;
        }

        /// <summary>
        /// Lists COM names of USB devices whose key under HKLM\SYSTEM\CurrentControlSet\Enum
        /// matches VID and PID. The walk goes bus key, device key (matched by the regex), instance
        /// key, then the PortName value under Device Parameters. A name is kept only if
        /// SerialPort.GetPortNames also reports it, so registry entries of unplugged devices drop
        /// out.
        /// </summary>
        List<string> ComPortNames(String VID, String PID)
        {
            // The dot matches any one character between the two IDs, such as the & in
            // VID_xxxx&PID_yyyy. The ^ anchors only the start, so any suffix after the PID is
            // allowed.
            Regex _rx = new Regex("^VID_" + VID + ".PID_" + PID, RegexOptions.IgnoreCase);
            List<string> listresult = new List<string>();

            var usbDevicesSubKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            // A missing Enum key gives an empty list.
            if (usbDevicesSubKey == null)
                return listresult;
            foreach (var subKeyName in usbDevicesSubKey.GetSubKeyNames())
            {
                var tempSubKey = usbDevicesSubKey.OpenSubKey(subKeyName);
                if (tempSubKey != null)
                    foreach (var subsubKeyName in tempSubKey.GetSubKeyNames())
                    {
                        if (!_rx.Match(subsubKeyName).Success)
                            continue;

                        var tempSubsubKey = tempSubKey.OpenSubKey(subsubKeyName);
                        if (tempSubsubKey != null)
                        {
                            foreach (var subsubsubKeyName in tempSubsubKey.GetSubKeyNames())
                            {
                                var tempSubsubsubKey = tempSubsubKey.OpenSubKey(subsubsubKeyName);
                                if (tempSubsubsubKey != null)
                                {
                                    var tempSubsubsubsubKey = tempSubsubsubKey.OpenSubKey("Device Parameters");
                                    // An instance without Device Parameters has no port, so its
                                    // key is closed and the walk moves on.
                                    if (tempSubsubsubsubKey == null)
                                    {
                                        tempSubsubsubKey.Close();
                                        continue;
                                    }
                        
                                    // The cast expects a string value; the result is null when the
                                    // value is absent.
                                    string portName = (string)tempSubsubsubsubKey.GetValue("PortName");
                            
                                    if (portName != null)
                                    {
                                        foreach (string comName in SerialPort.GetPortNames())
                                        {
                                            if (portName == comName)
                                            {
                                                listresult.Add(portName);
                                            }
                                        }
                                    }
                    
                                    tempSubsubsubsubKey.Close();
                                    tempSubsubsubKey.Close();
                                }
                            }
                            tempSubsubKey.Close();
                        }
                    }
                if (tempSubKey != null)
                    tempSubKey.Close();
            }
            usbDevicesSubKey.Close();
            return listresult;
        }

        /// <summary>
        /// Opens portName into the shared port field at 115200 baud. Any failure, such as a busy or
        /// missing port, leaves port null, which every port-field helper treats as no device.
        /// </summary>
        void OpenSelectedPort()
        {
            try
            {
                port = new SerialPort(portName);
                port.ReadTimeout = 2500;
                port.WriteTimeout = 1000;
                port.BaudRate = 115200;
                port.Open();
            }
            catch (Exception)
            {
                port = null;
            }
        }

        /// <summary>
        /// Does nothing without an open port, and close errors are ignored; the field keeps the
        /// closed SerialPort object.
        /// </summary>
        void CloseSelectedPort()
        {
            try
            {
                if (port == null || port.IsOpen != true)
                    return;

                port.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fire-and-forget get request: no reply is read here and write errors are swallowed, so
        /// callers learn of a failure only when GetData returns null.
        /// </summary>
        void SendGetMessage(byte command)
        {
            SendGetMessage(port, command);
        }

        void SendGetMessage(SerialPort p, byte command)
        {
            if (p == null || p.IsOpen != true)
                return;

            try
            {
                byte[] message = CreateGetMessage(command);
                p.Write(message, 0, message.Length);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Single-byte payload, giving a 12-byte frame with length field 9.
        /// </summary>
        byte[] SendSetMessage(byte command, byte data)
        {
            return SendSetMessage(command, new byte[] { data });
        }

        byte[] SendSetMessage(byte command, byte[] data)
        {
            return SendSetMessage(port, command, data);
        }

        /// <summary>
        /// Writes a set frame, waits for the next frame with the same command byte and returns that
        /// frame's payload. Returns null when the port is null or closed, on any write or read
        /// error, on a read timeout, or when the reply has no payload (exactly 11 bytes).
        /// </summary>
        byte[] SendSetMessage(SerialPort p, byte command, byte[] data)
        {
            byte[] response = null;
            byte[] message = CreateSetMessage(command, data);

            if (p != null && p.IsOpen == true)
            {
                try
                {
                    p.Write(message, 0, message.Length);

                    byte[] echo = GetMessage(p, command);
                    if (echo != null && echo.Length > MESSAGE_OVERHEAD_SIZE)
                    {
                        response = new byte[echo.Length - MESSAGE_OVERHEAD_SIZE];
                        // Skips the nine header bytes and leaves out the two checksum bytes: a
                        // 15-byte reply gives a 4-byte payload taken from indices 9 to 12.
                        Array.Copy(echo, 9, response, 0, echo.Length - MESSAGE_OVERHEAD_SIZE);
                    }
                    else
                    {
                        response = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            return response;
        }

        /// <summary>
        /// Sends without waiting for the device to echo; write timeouts are retried. Returns false if the write failed.
        /// </summary>
        bool TrySendSetMessageNoReply(SerialPort p, byte command, byte[] data)
        {
            if (p == null || p.IsOpen != true)
                return false;
            byte[] message = CreateSetMessage(command, data);
            // Only timeouts are retried, with three writes in all and 25 ms between them; any
            // other exception fails at once. Each failure is logged with the port and the command
            // in hex.
            const int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    p.Write(message, 0, message.Length);
                    return true;
                }
                catch (TimeoutException tex)
                {
                    string pn = String.IsNullOrEmpty(p.PortName) ? "<unknown>" : p.PortName;
                    Console.WriteLine("ERR: Write timeout on " + pn + " cmd=0x" + command.ToString("X2") + " attempt " + attempt.ToString() + "/" + maxAttempts.ToString() + " : " + tex.Message);
                    if (attempt < maxAttempts)
                    {
                        Thread.Sleep(25);
                        continue;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    string pn = String.IsNullOrEmpty(p.PortName) ? "<unknown>" : p.PortName;
                    Console.WriteLine("ERR: Write exception on " + pn + " cmd=0x" + command.ToString("X2") + " : " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a set frame: SOH, length field, command, WRITE_COMMAND, NETWORK_ID, payload,
        /// checksum. The length field counts every byte after the first three, so an 8-byte payload
        /// gives a 19-byte frame with length 16 (0x10, 0x00). A null payload gives an 11-byte
        /// frame.
        /// </summary>
        byte[] CreateSetMessage(byte command, byte[] data)
        {
            int checksum = 0;
            int tempLength = MESSAGE_OVERHEAD_SIZE;

            if (data != null)
                tempLength += data.Length;

            int messageLength = tempLength - 3;
            byte[] message = new byte[tempLength];

            message[0] = SOH;
            message[1] = (byte)(messageLength & 0xFF);
            message[2] = (byte)((messageLength >> 8) & 0xFF);
            message[COMMAND_POSITION] = command;
            message[4] = WRITE_COMMAND;

            Array.Copy(NETWORK_ID, 0, message, 5, NETWORK_ID.Length);

            if (data != null)
                Array.Copy(data, 0, message, 9, data.Length);

            // The checksum is the plain sum of every byte before it. Only its low 16 bits are
            // kept, stored low byte first: a sum of 0x01C3 is written as 0xC3, 0x01.
            for (int i = 0; i < tempLength - 2; i++)
            {
                checksum += message[i];
            }

            message[tempLength - 2] = (byte)(checksum & 0xFF);
            message[tempLength - 1] = (byte)((checksum >> 8) & 0xFF);

            return message;
        }
        
        /// <summary>
        /// Sends a 16-bit value low byte first: 0x1234 goes as 0x34, 0x12. The reply is read and
        /// then dropped.
        /// </summary>
        void SendLittleUint16(byte command, UInt16 data)
        {
            byte[] cycles = new byte[2];

            cycles[0] = (byte)(data & 0xFF);
            cycles[1] = (byte)((data >> 8) & 0xFF);
            SendSetMessage(command, cycles);
        }

        void SendFloat(byte command, string data)
        {
            // Convert.ToSingle parses with the current culture and throws on text that isn't a
            // number, so nothing is sent in that case.
            float val = Convert.ToSingle(data);
            SendFloat(command, val);
        }

        void SendFloat(byte command, float data)
        {
            // BitConverter gives the four IEEE 754 bytes in the machine's byte order, which is
            // little-endian on x86 and x64.
            byte[] floatSend = BitConverter.GetBytes(data);
            SendSetMessage(command, floatSend);
        }

        /// <summary>
        /// Builds an 11-byte get frame with no payload: length field 8, READ_COMMAND in byte 4, and
        /// the same checksum rule as CreateSetMessage.
        /// </summary>
        byte[] CreateGetMessage(byte command)
        {
            int checksum = 0;
            int tempLength = MESSAGE_OVERHEAD_SIZE;
            int messageLength = tempLength - 3;
            byte[] message = new byte[tempLength];

            message[0] = SOH;
            message[1] = (byte)(messageLength & 255);
            message[2] = (byte)((messageLength >> 8) & 255);
            message[COMMAND_POSITION] = command;
            message[4] = READ_COMMAND;

            Array.Copy(NETWORK_ID, 0, message, 5, NETWORK_ID.Length);

            for (int i = 0; i < tempLength - 2; i++)
            {
                checksum += message[i];
            }

            message[tempLength - 2] = (byte)(checksum & 0xFF);
            message[tempLength - 1] = (byte)((checksum >> 8) & 0xFF);

            return message;
        }

        /// <summary>
        /// Combines exactly four bytes, least significant first: 0x78, 0x56, 0x34, 0x12 gives
        /// 0x12345678. Any other length returns 0, which can't be told apart from a real zero.
        /// </summary>
        private UInt32 ConvertLittleEndianBytesToUInt32(byte[] data)
        {
            UInt32 result = 0;
            if (data.Length == 4)
            {
                result = (UInt32)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
            }
            return result;
        }

        /// <summary>
        /// Null unless the reply payload is exactly 2 bytes; the value is payload[0] + payload[1] ×
        /// 256.
        /// </summary>
        UInt16? GetLittleUint16(byte command)
        {
            UInt16? result = null;
            SendGetMessage(command);
            byte[] rxdata = GetData(command);
            if (rxdata != null && rxdata.Length == 2)
            {
                result = (UInt16)rxdata[0];
                result = (UInt16)(result | (rxdata[1] << 8));
            }
            return result;
        }

        /// <summary>
        /// Null unless the payload is exactly 4 bytes, which are read as a float in BitConverter's
        /// byte order.
        /// </summary>
        float? GetFloat(byte command)
        {
            float? result = null;

            SendGetMessage(command);
            byte[] rxdata = GetData(command);
            if (rxdata != null && rxdata.Length == 4)
                result = BitConverter.ToSingle(rxdata, 0);
            return result;
        }

        /// <summary>
        /// No reply gives an empty string, never null. A payload is decoded as UTF-8 as it stands,
        /// with any non-text bytes kept.
        /// </summary>
        string GetString(byte command)
        {
            SendGetMessage(command);

            byte[] rxdata = GetData(command);
            if (rxdata == null)
                return "";

            return Encoding.UTF8.GetString(rxdata, 0, rxdata.Length);
        }

        /// <summary>
        /// Same as GetString(byte) but on the given port, so it works without the port field; the
        /// all-mode threads reach the device this way.
        /// </summary>
        string GetString(SerialPort p, byte command)
        {
            SendGetMessage(p, command);

            byte[] rxdata = GetData(p, command);
            if (rxdata == null)
                return "";

            return Encoding.UTF8.GetString(rxdata, 0, rxdata.Length);
        }

        /// <summary>
        /// Keeps only the digits of the serial string reported by the device.
        /// </summary>
        static string SanitizeDeviceSerialString(string raw)
        {
            if (String.IsNullOrEmpty(raw))
                return "";
            // Every non-digit is removed, not only at the ends: " SN-00 42 " becomes "0042".
            return Regex.Replace(raw.Trim(), @"[^\d]", "");
        }

        string GetSerialNumber()
        {
            return SanitizeDeviceSerialString(GetString(commandSerialNumber));
        }

        string GetSerialNumber(SerialPort p)
        {
            return SanitizeDeviceSerialString(GetString(p, commandSerialNumber));
        }

        /// <summary>
        /// First payload byte, or null when no reply arrives.
        /// </summary>
        byte? GetByte(byte command)
        {
            byte[] data = GetBytes(command);
            if (data != null)
                return data[0];
            return null;
        }

        byte[] GetBytes(byte command)
        {
            SendGetMessage(command);
            return GetData(command);
        }

        /// <summary>
        /// Payload of the reply frame for command on the port field, or null when no such frame
        /// arrives in time.
        /// </summary>
        byte[] GetData(byte command)
        {
            return GetData(port, command);
        }

        /// <summary>
        /// Strips the header and checksum from the frame GetMessage returns; a reply of exactly 11
        /// bytes gives an empty array, not null.
        /// </summary>
        byte[] GetData(SerialPort p, byte command)
        {
            byte[] data = GetMessage(p, command);
            if (data == null)
                return null;

            int respDatapackLength = data.Length - MESSAGE_OVERHEAD_SIZE;
            byte[] respDatapack = new byte[respDatapackLength];

            Array.Copy(data, 9, respDatapack, 0, respDatapackLength);

            return respDatapack;
        }

        byte[] GetMessage(byte command)
        {
            return GetMessage(port, command);
        }

        /// <summary>
        /// Reads one frame for the given command and returns it whole, header and checksum
        /// included. Frames with another command byte are passed over. Any read failure, including
        /// the port's read timeout, returns null, so the timeout set on the port bounds how long a
        /// caller waits. A length field too large for the 256-byte buffer also returns null.
        /// </summary>
        byte[] GetMessage(SerialPort p, byte command)
        {
            if (p == null || p.IsOpen != true)
                return null;

            int recDataBufSize = 256;
            byte[] data = new byte[recDataBufSize];
            int bytesRead = 0;
            int messageLength = 9999;

            // The outer loop repeats whole-frame reads until one carries the requested command
            // byte, so replies to other commands are read and dropped.
            do
            {
                data[0] = 0;
                // Reset to 9999 so the fill loop below keeps reading until the real length field
                // has arrived.
                messageLength = 9999;

                do
                {
                    try
                    {
                        // Each byte is read into data[0] until it is SOH, so a new frame always
                        // starts there.
                        bytesRead = 0;
                        int numRead = p.Read(data, bytesRead, 1);
                        bytesRead += numRead;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                while (data[0] != SOH);

                // Reads until the whole frame is in. The length field counts bytes after the first
                // three, so a get reply with a 4-byte payload has length 13 and ends after 16
                // bytes.
                while (bytesRead < messageLength + 3)
                {
                    int numRead;
                    try
                    {
                        numRead = p.Read(data, bytesRead, recDataBufSize - bytesRead);
                    }
                    catch (Exception)
                    {
                        return null;
                    }

                    bytesRead += numRead;

                    if (bytesRead >= 3)
                    {
                        // The length field sits little-endian in bytes 1 and 2.
                        messageLength = (data[1] & 0xFF) | ((data[2] & 0xFF) << 8);
                        // A frame longer than the buffer could never be read whole.
                        if (messageLength + 3 > recDataBufSize)
                            return null;
                    }
                }
            }
            while (data[COMMAND_POSITION] != command);

            // The copy is trimmed to the bytes actually read.
            byte[] returnArray = new byte[bytesRead];

            Array.Copy(data, 0, returnArray, 0, bytesRead);

            return returnArray;
        }

        void SetBluetoothProgramMode(bool enable)
        {
            SetBluetoothProgramMode(port, enable);
        }

        void SetBluetoothProgramMode(SerialPort p, bool enable)
        {
            // Convert.ToByte gives 1 to enter program mode and 0 to leave it.
            byte[] temp = { Convert.ToByte(enable) };
            SendSetMessage(p, commandBluetoothProgramMode, temp);
        }


        void EraseBluetoothFlash()
        {
            EraseBluetoothFlash(port);
        }

        /// <summary>
        /// Puts the device in program mode, waits 250 ms, sends the erase command with two 32-bit
        /// values as an 8-byte payload, then waits another 250 ms. Neither reply's payload is used,
        /// but each SendSetMessage still waits up to the port's read timeout for its echo.
        /// </summary>
        void EraseBluetoothFlash(SerialPort p)
        {
            if (p == null || p.IsOpen != true)
                return;

            int i;
            UInt32 j;

            SetBluetoothProgramMode(p, true);
            Thread.Sleep(250);
                        
            i = 0; 
            j = 0;

            // Both values are zero, so the payload is eight zero bytes whatever BitConverter's
            // byte order.
            var byte_i = BitConverter.GetBytes((UInt32)i);
            var byte_j = BitConverter.GetBytes(j);

            byte[] data = new byte[byte_i.Length + byte_j.Length];
            Buffer.BlockCopy(byte_i, 0, data, 0, 4);
            Buffer.BlockCopy(byte_j, 0, data, 4, 4);

            SendSetMessage(p, commandBluetoothEraseFlash, data);
            Thread.Sleep(250);
        }

        /// <summary>
        /// Single-mode wrapper: after the write pass the port is closed and reopened, and if that
        /// works the input buffer is emptied and program mode turned off. It returns the write
        /// pass's result, or false when the reopen fails.
        /// </summary>
        bool UpgradeBluetoothFlash()
        {
            var result = UpgradeBluetoothFlashCore(port);
            CloseSelectedPort();
            OpenSelectedPort();
            if (port == null)
                return false;
            // Drops bytes left over from the write pass so the mode reply is read from fresh
            // input.
            port.DiscardInBuffer();
            SetBluetoothProgramMode(false);
            return result;
        }

        /// <summary>
        /// Like the single-mode wrapper but keeps the given port open instead of reopening it; if
        /// the port is gone, program mode is not turned off.
        /// </summary>
        bool UpgradeBluetoothFlash(SerialPort p)
        {
            var result = UpgradeBluetoothFlashCore(p);
            if (p != null && p.IsOpen)
            {
                p.DiscardInBuffer();
                SetBluetoothProgramMode(p, false);
            }
            return result;
        }

        /// <summary>Same as <see cref="UpgradeBluetoothFlash(SerialPort)"/>; prints progress lines prefixed with <paramref name="progressLabel"/>.</summary>
        bool UpgradeBluetoothFlash(SerialPort p, string progressLabel)
        {
            var result = UpgradeBluetoothFlashCore(p, progressLabel);
            if (p != null && p.IsOpen)
            {
                p.DiscardInBuffer();
                SetBluetoothProgramMode(p, false);
            }
            return result;
        }

        /// <summary>
        /// Makes two passes over the hex files. The first counts data records (type 0) to scale
        /// progress; the second builds a 40-byte write-flash payload per record and sends the data
        /// records one at a time. Progress lines go out at 0%, at roughly every 5% and at 100%,
        /// prefixed by progressLabel when one is given. Returns true only when every data record
        /// got a reply.
        /// </summary>
        bool UpgradeBluetoothFlashCore(SerialPort p, string progressLabel = null)
        {
            string line;
            UInt32 lastAddress = 0;
            int linenum;
            byte recordType;
            string hexString;
            int successiveLines = 0;
            float lineCalc = 0f;
            // Next progress threshold: a line prints each time the running percentage passes it,
            // and then it rises by 5.
            Single percent = 5;
            bool retOk = false;
            int numberOfLines = 0;

            try
            {
                foreach (string upgradeFilename in upgradeFilenames)
                {
                    using (StreamReader sr = new StreamReader(upgradeFilename))
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.StartsWith(":"))
                            {
                                // An Intel HEX line is ':' then hex pairs then a two-digit
                                // checksum, and this counts every byte but the checksum. A 16-byte
                                // data record is 43 characters, giving 20: count, two address
                                // bytes, type and 16 data bytes.
                                int length = ((line.Length - 1) / 2) - 1;
                                byte[] bytes = {
                                0xFF, 0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,
                                0xFF, 0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,
                                0xFF, 0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF
                                };

                                for (int j = 0; j < length; j++)
                                {
                                    hexString = line.Substring(j * 2 + 1, 2);
                                    bytes[j] = byte.Parse(hexString, System.Globalization.NumberStyles.HexNumber);
                                }

                                // Only type 0 (data) records are sent, so only they count toward
                                // progress.
                                recordType = bytes[3];
                                if (recordType == 0) {
                                    numberOfLines++; // Count lines to calculate progress
                                }
                            }
                        }
                    }
                }
                if (String.IsNullOrEmpty(progressLabel))
                    Console.WriteLine("OK: " + "%0");
                else
                    Console.WriteLine("OK: " + progressLabel + " " + "%0");
                // The second pass starts again from base address 0.
                lastAddress = 0;

                foreach (string upgradeFilename in upgradeFilenames)
                {
                using (StreamReader sr = new StreamReader(upgradeFilename))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith(":"))
                        {
                            int length = ((line.Length - 1) / 2) - 1;
                            // Filled with 0xFF so positions past the record's data read as 0xFF in
                            // the fixed 32-byte payload below. The 40 entries hold records with up
                            // to 36 data bytes; a longer record throws.
                            byte[] bytes = {
                                0xFF, 0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,
                                0xFF, 0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,
                                0xFF, 0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF
                                };

                            for (int j = 0; j < length; j++)
                            {
                                hexString = line.Substring(j * 2 + 1, 2);
                                bytes[j] = byte.Parse(hexString, System.Globalization.NumberStyles.HexNumber);
                            }

                            // Every write carries 32 data bytes whatever the record's count, so
                            // for a 16-byte record the last 16 are the 0xFF fill.
                            linenum = 32;
                            // The full address is the 16-bit record offset plus the base from the
                            // last type 4 record: offset 0x1230 after a base of 0x00010000 gives
                            // 0x00011230.
                            int address = (bytes[1]<<8)+bytes[2] + (int)lastAddress;
                            recordType = bytes[3];

                            // Payload layout: bytes 0–3 hold the address, bytes 4–7 the value 32
                            // and bytes 8–39 the data, both numbers in BitConverter's byte order.
                            byte[] param = new byte[40];

                            byte[] byte_address = BitConverter.GetBytes((UInt32)address);
                            byte[] byte_linenum = BitConverter.GetBytes(linenum);

                            Buffer.BlockCopy(byte_address, 0, param, 0, 4);
                            Buffer.BlockCopy(byte_linenum, 0, param, 4, 4);
                            Buffer.BlockCopy(bytes, 4, param, 8, linenum);

                            // Type 4 (extended linear address) sets the upper 16 bits for later
                            // records: data bytes 0x00, 0x01 give a base of 0x00010000. This
                            // record itself is not sent.
                            if (recordType == 4)
                            {
                                lastAddress = bytes[4];
                                lastAddress <<= 8;
                                lastAddress += bytes[5];
                                lastAddress *= 65536;
                            }

                            if (recordType == 0)
                            {
                                if (p == null || p.IsOpen != true)
                                {
                                    // Estimates how far the run got when the port is found
                                    // missing; Math.Max keeps the division safe.
                                    int errPct = (int)(((float)(successiveLines + 1)) / Math.Max(numberOfLines, 1) * 100f);
                                    if (String.IsNullOrEmpty(progressLabel))
                                        Console.WriteLine("ERR: Port disconnected at %" + errPct.ToString());
                                    else
                                        Console.WriteLine("ERR: " + progressLabel + " disconnected at %" + errPct.ToString());
                                    return false;
                                }
                                // Waits for the device's reply with the same command before the
                                // next record, which paces the stream to the device. A write that
                                // fails or gets no reply ends the run, so no record is lost.
                                if (SendSetMessage(p, commandBluetoothWriteFlash, param) == null)
                                {
                                    if (String.IsNullOrEmpty(progressLabel))
                                        Console.WriteLine("ERR: Write failed at 0x" + address.ToString("X8"));
                                    else
                                        Console.WriteLine("ERR: " + progressLabel + " write failed at 0x" + address.ToString("X8"));
                                    return false;
                                }
                                // Example: with 200 data records, the 11th write gives 5.5%, which
                                // passes 5, prints "%5" and moves the threshold to 10. With fewer
                                // than 20 records every write passes the threshold and prints a
                                // line.
                                lineCalc = (float)(++successiveLines) / numberOfLines * 100;
                                if (lineCalc > percent)
                                {
                                    percent = percent + 5;
                                    string pct = ((int)lineCalc).ToString();
                                    if (String.IsNullOrEmpty(progressLabel))
                                        Console.WriteLine("OK: " + "%" + pct);
                                    else
                                        Console.WriteLine("OK: " + progressLabel + " " + "%" + pct);
                                }
                            }
                        }
                    }
                }
                }
                if (String.IsNullOrEmpty(progressLabel))
                    Console.WriteLine("OK: " + "%100");
                else
                    Console.WriteLine("OK: " + progressLabel + " " + "%100");
                // Reached only after every file was read and every data record got a reply.
                retOk = true;
            }
            catch (FileNotFoundException ex)
            {
                // The first pass opens every file, so a missing one ends the run before any
                // write-flash request is sent, though the erase has already run.
                Console.WriteLine("ERR: " + "Missing Files : " + ex.Message);
                retOk = false;
            }
            catch (Exception ex)
            {
                // A bad hex digit, an oversize record or a missing directory fails the run the
                // same way, so the caller still turns program mode off.
                Console.WriteLine("ERR: " + ex.Message);
                retOk = false;
            }
            return retOk;
        }
    }
}
