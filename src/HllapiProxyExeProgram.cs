/*
 * A 32-bit helper process that connects as a client to the named pipe given as its first argument
 * and forwards HLLAPI calls to hllapi32.dll. After sending "hello", it loops: it reads a command
 * name and then that command's arguments, calls the matching DLL entry point, and writes back the
 * result. Ints travel as 4 raw bytes in BitConverter order, and strings as a length int followed
 * by that many UTF-8 bytes. The loop has no exit of its own, so the process ends only when a pipe
 * read or write throws and the catch logs it.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.IO.Pipes;

namespace HllapiProxyExe
{
    class HllapiProxyExeProgram
    {
        // the pathname of the DLL
        const string HllApi32 = "hllapi32.dll";      // here so its easily visible as debugger DLL

        #region DLL Dynamic Library Import
        // This is the structure of the DLL entry point
        // - hllapi api: PSLconnect, PSLcommand, PSLdisconnect
        // - Must be declared for Stdcall calling sequence

        [DllImport(HllApi32, EntryPoint = "PSLconnectSTD", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern int PSLconnectSTD32([MarshalAs(UnmanagedType.LPStr)] string conname);
        [DllImport(HllApi32, EntryPoint = "PSLdisconnectSTD", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern int PSLdisconnectSTD32();
        [DllImport(HllApi32, EntryPoint = "PSLcommandSTD", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern int PSLcommandSTD32([MarshalAs(UnmanagedType.LPStr)] string cmd, StringBuilder area, ushort len);
        #endregion DLL import

        [DllImport("kernel32.dll")]
        static extern internal void OutputDebugString(string lpOutputString);
        /// <summary>
        /// Debugging is on only when the first of the process, user and machine scopes that defines
        /// PTIC_HLLAPI_DEBUG holds exactly "1"; a process-level "0" hides a machine-level "1".
        /// </summary>
        private static bool DebugHllapi = (Environment.GetEnvironmentVariable("PTIC_HLLAPI_DEBUG", EnvironmentVariableTarget.Process) ??
            Environment.GetEnvironmentVariable("PTIC_HLLAPI_DEBUG", EnvironmentVariableTarget.User) ??
            Environment.GetEnvironmentVariable("PTIC_HLLAPI_DEBUG", EnvironmentVariableTarget.Machine) ?? "0") == "1";

        private static void DebugMessage(string msg)
        {
            if (DebugHllapi)
                OutputDebugString($"hllapiproxy (exe): {msg}");
        }

        /// <summary>
        /// Writes the int as the 4 bytes BitConverter gives, so the peer must read with the same
        /// byte order; flushing is left to the caller so a string and a status can go out under one
        /// flush.
        /// </summary>
        private static void Send(NamedPipeClientStream client, int msg, bool flush)
        {
            var bytes = BitConverter.GetBytes(msg);
            client.Write(bytes, 0, bytes.Length);
            if (flush)
                client.Flush();
        }
        /// <summary>
        /// The length prefix counts UTF-8 bytes, not characters, and is capped at maxBytesToSend;
        /// e.g. "héllo" is 6 bytes, and with a cap of 4 the prefix is 4 and only the first 4 bytes
        /// go out, which can split a multi-byte character.
        /// </summary>
        private static void Send(NamedPipeClientStream client, string msg, bool flush, int maxBytesToSend = int.MaxValue)
        {
            var bytes = Encoding.UTF8.GetBytes(msg);
            var toSend = Math.Min(bytes.Length, maxBytesToSend);
            Send(client, toSend, false);
            // An empty string, or a cap of zero, sends only the zero prefix.
            if(toSend != 0)
                client.Write(bytes, 0, toSend);
            if (flush)
                client.Flush();
        }
        /// <summary>
        /// Reads until the buffer is full, however many reads the pipe takes to deliver it; a pipe
        /// that the peer closed throws, which ends the process through the catch in Main.
        /// </summary>
        private static void ReadAll(NamedPipeClientStream client, byte[] buff)
        {
            var read = 0;
            while (read < buff.Length)
            {
                var got = client.Read(buff, read, buff.Length - read);
                if (got == 0)
                    throw new EndOfStreamException();
                read += got;
            }
        }
        private static int ReadInt(NamedPipeClientStream client)
        {
            // GetBytes(0u) serves only to make a 4-byte buffer, the size that Send writes for an
            // int.
            var msgLengthBuff = BitConverter.GetBytes(0u);
            ReadAll(client, msgLengthBuff);
            return BitConverter.ToInt32(msgLengthBuff, 0);
        }
        private static string ReadString(NamedPipeClientStream client)
        {
            var msgLength = ReadInt(client);
            // A zero length returns without another read, matching Send's bare zero prefix.
            if (msgLength == 0)
                return string.Empty;
            var msgBuff = new byte[msgLength];
            ReadAll(client, msgBuff);
            return Encoding.UTF8.GetString(msgBuff);
        }

        const string InternalTestPrefix = "InternalTest ";
        
        static void Main(string[] args)
        {
            try
            {
                var hllapiDLL = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), HllApi32);
                // Failing either check throws into the catch, so the process ends before the pipe
                // is opened; a 32-bit DLL cannot load into a 64-bit process.
                if (!File.Exists(hllapiDLL))
                    throw new ApplicationException($"{HllApi32} not found");

                if (Environment.Is64BitProcess)
                    throw new ApplicationException($"Must be run as a 32 bit process");

                // With no argument this throws, which is caught and logged like any other failure.
                var pipename = args[0];

                DebugMessage($"hllapiproxy hello {pipename} \r\n");

                using (var client = new NamedPipeClientStream(".", pipename, PipeDirection.InOut))
                {
                    // Connect has no timeout and blocks until the server end of the pipe exists.
                    client.Connect();

                    // Flushed at once so the server learns the proxy is ready before it sends
                    // commands.
                    Send(client, "hello", true);

                    while (true)
                    {
                        // Any name other than the three below is dropped with no reply, and the
                        // next string read is taken as a new command.
                        var command = ReadString(client);
                        if (command == "PSLconnect")
                        {
                            var conName = ReadString(client);

                            DebugMessage($"enter pslConnect {conName}");
                            var status = PSLconnectSTD32(conName);
                            DebugMessage($"exit pslConnect {conName} => {status}");

                            Send(client, status, true);
                        }
                        else if (command == "PSLdisconnect")
                        {
                            DebugMessage($"enter psdDisconnect");
                            var status = PSLdisconnectSTD32();
                            Send(client, status, true);
                            DebugMessage($"exit psdDisconnect => {status}");
                        }
                        else if (command == "PSLcommand")
                        {
                            var cmd = ReadString(client);
                            // maxRspLen both sizes the buffer handed to the DLL and caps the reply
                            // bytes sent back.
                            var maxRspLen = ReadInt(client);

                            DebugMessage($"enter pslcommand {cmd} (max={maxRspLen})");

                            string rsp;
                            int status;

                            // Commands starting with "InternalTest " never reach the DLL: the rest
                            // is echoed with status 0, e.g. "InternalTest abc" returns "abc".
                            if (cmd.StartsWith(InternalTestPrefix))
                            {
                                rsp = cmd.Substring(InternalTestPrefix.Length);
                                status = 0;
                            }
                            else
                            {
                                StringBuilder rspBuilder = new StringBuilder(maxRspLen);
                                // The cast keeps only the low 16 bits, so a maximum of 70000
                                // reaches the DLL as 4464.
                                status = PSLcommandSTD32(cmd, rspBuilder, (ushort)maxRspLen);
                                rsp = rspBuilder.ToString();
                            }
                            DebugMessage($"exit pslcommand {cmd} (max={maxRspLen}) => status={status} '{rsp}' {rsp.Length}");

                            // send the response, however long it actually is, which may be zero
                            Send(client, rsp, false, maxRspLen);

                            // send the status, which must always come last
                            Send(client, status, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the server closing the pipe, ends the process here;
                // with debugging off nothing is reported.
                DebugMessage($"error {ex.Message}");
            }
        }
    }
}
