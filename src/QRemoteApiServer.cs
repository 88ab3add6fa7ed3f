/*
 * Exposes remoting methods that log each call through log4net and pass it on to static Program
 * methods, returning their results as given; echo hands the message to Program and returns the
 * same string.
 */
using log4net;
using ServiceCShapCLI;
using System;
using System.Runtime.InteropServices;

namespace ZENRATEC.RemoteAPI.XmlRpcServer
{
    class QRemoteApiServer : MarshalByRefObject
    {
        static readonly ILog log = LogManager.GetLogger(typeof(QRemoteApiServer));

        public string echo(string message)
        {
            log.Info("echo " + message);
            Program.echo(message);
            return message;
        }

        public int sum(int a, int b)
        {
            log.Info("sum " + a + " " + b);
            return Program.sum(a, b);
        }

        public string GetVolumePathByLunNaa(string lunNaa)
        {
            log.Info("GetVolumePathByLunNaa " + lunNaa);
            return Program.GetVolumePathByLunNaa(lunNaa);
        }

        public Program.VolumeInfo[] GetVolumesByVenderId(string venderId)
        {
            log.Info("GetVolumesByVenderId " + venderId);
            return Program.GetVolumesByVenderId(venderId);
        }

        public string[] GetHostIscsiInitiatorIqns()
        {
            log.Info("GetHostIscsiInitiatorIqns");
            // Program.GetHostIscsiInitiatorIqns returns the count and sets tmpPtr to a native
            // array of that many pointers. These are copied into a managed array, and each is then
            // read as an ANSI string.
            IntPtr[] iqns = new IntPtr[Program.GetHostIscsiInitiatorIqns(out IntPtr tmpPtr)];
            Marshal.Copy(tmpPtr, iqns, 0, iqns.Length);
            return Array.ConvertAll(iqns, Marshal.PtrToStringAnsi);
        }
    }
}
