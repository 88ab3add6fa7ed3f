/*
 * Runs a console host that serves QRemoteApiServer as an XML-RPC singleton over .NET Remoting HTTP
 * channels, one on the IPv4 any-address and one tried on the IPv6 any-address. Main sets up
 * log4net and ServicePointManager, registers the channels, publishes the service type and then
 * blocks until Enter is pressed. The class also declares bindings into QDll.dll and a wrapper that
 * copies a native array of volume records into managed structs.
 */
using CookComputing.XmlRpc;
using ZENRATEC.RemoteAPI.XmlRpcServer;
using System;
using System.IO;
using System.Reflection;

using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.InteropServices; // added for declaring DLL functions
using System.Text.RegularExpressions;
using System.Net;

namespace ServiceCShapCLI
{
    class Program
    {
        /// <summary>
        /// Fields are read in declaration order by PtrToStructure, and each string is marshalled as
        /// an ANSI char pointer.
        /// </summary>
        [Serializable]
        public struct VolumeInfo
        {
            public int      deviceNumber;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   legacyName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   venderId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   productId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   serialNumber;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   lunNaa;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   volPath;
            [MarshalAs(UnmanagedType.LPStr)]
            public string   nasIp;
        }

        // test function in C++ code side
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern void echo(string message);

        // test function in C++ code side
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int sum(int a, int b);
        
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, PreserveSig = true)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        internal static extern string GetVolumePathByLunNaa(string lunNaa);

        /// <summary>
        /// Returns the element count and sets volInfos to the start of a contiguous block of
        /// VolumeInfo records.
        /// </summary>
        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int GetVolumesByVenderId(string venderId, out IntPtr volInfos);

        [DllImport("QDll.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int GetHostIscsiInitiatorIqns(out IntPtr hostIscsiInfos);

        // Test the native C++ code with C#
        internal static VolumeInfo[] GetVolumesByVenderId(string venderId) 
        {
            IntPtr           tmpPtr;
            int              tmpCount;

            tmpCount = GetVolumesByVenderId(venderId, out tmpPtr);
            VolumeInfo[] ls = new VolumeInfo[tmpCount];
            // Steps through the block by struct size: with a count of 3 and size S, it reads at p,
            // p+S and p+2S.
            for (int i = 0; i < tmpCount; i++)
            {
                ls[i] = (VolumeInfo)Marshal.PtrToStructure(tmpPtr, typeof(VolumeInfo));
                tmpPtr = (IntPtr)((long)tmpPtr + Marshal.SizeOf(typeof(VolumeInfo)));
            }
            return ls;
        }
        
        public static void RegisterChannel(string[] args, string name, int port, string bindIP)
        {
            IDictionary props = new Hashtable();
            props["name"] = name;
            props["port"] = port;
            if (bindIP != IPAddress.Any.ToString()) // bound to 0.0.0.0, Mono takes only that Host
            {
                props["bindTo"] = bindIP;
            }

            // With no arguments, args[0] throws and the catch keeps the default port. "8080"
            // replaces it as a string, while "0" or "abc" leaves 11169.
            try
            {
                string cmd = args[0];
                Regex reg = new Regex(@"^[0-9]+$"); //check if the number
                if (reg.Matches(cmd).Count > 0 && cmd != "0")
                {
                    props["port"] = cmd; // use Port from CLI, if "0" left NAS service port.
                }
            }
            catch (Exception)
            {

            }
            // The XmlRpcServerFormatterSinkProvider makes the server side of the channel accept
            // XML-RPC.
            ChannelServices.RegisterChannel(new HttpChannel(props,
                            null,
                            new XmlRpcServerFormatterSinkProvider()), false);
        }

        static void Main(string[] args)
        {
            // The config file is looked up next to the entry executable and is reloaded when it
            // changes.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\log4net.config"));
            ServicePointManager.CheckCertificateRevocationList = false;
            ServicePointManager.DefaultConnectionLimit = 50;
            
            RegisterChannel(args, "QRemoteAPI", 11169, IPAddress.Any.ToString());

            // starting listening port for IPv6 
            try
            {
                // Both channels get the same port. A failure here is only printed, but a failure
                // on the IPv4 channel above is not caught and ends Main.
                RegisterChannel(args, "QRemoteAPIIPv6", 11169, IPAddress.IPv6Any.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine("IPv6 channel not open: " + e.Message);
            }
            
            // A single server instance answers every call sent to the URI qremoteapi.rem.
            RemotingConfiguration.RegisterWellKnownServiceType
               (typeof(QRemoteApiServer), "qremoteapi.rem", WellKnownObjectMode.Singleton);

            Console.WriteLine("Press <ENTER> to shutdown");
            // Blocking here keeps the process, and with it the registered channels, alive.
            Console.ReadLine();
        }
    }
}
