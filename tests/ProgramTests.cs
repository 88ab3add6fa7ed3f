/*
 * Starts the built service under mono with each case's argument and QDLL_DATA value, and checks
 * its two startup lines. It then posts one XML-RPC call to qremoteapi.rem and checks that the
 * reply contains the expected text. Finally it sends Enter and requires the process to exit.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using Xunit;

namespace ServiceCShapCLI.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The cases expect argument 11170 to select port 11170, and zero, empty or non-numeric
        /// arguments to fall back to 11169. The case with no data expects a fault reply.
        /// </summary>
        [Theory]
        [InlineData("11170", 11170, "qdll.txt", ">5<", "sum", "<i4>2</i4>", "<int>3</int>")]
        [InlineData("0", 11169, "qdll.txt", ">hi<", "echo", "hi")]
        [InlineData("1x", 11169, null, "<fault>", "GetVolumesByVenderId", "ACME")]
        [InlineData("", 11169, "qdll.txt", ">G:\\<", "GetVolumePathByLunNaa", "6001405c")]
        [InlineData("", 11169, "qdll.txt", ">127.0.0.13<", "GetVolumesByVenderId", "ACME")]
        [InlineData("", 11169, "qdll.txt", ">iqn.2026-01.test:b<", "GetHostIscsiInitiatorIqns")]
        public void StartsAnswersAndEndsOnEnter(string arg, int port, string data, string answer, string method, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "ServiceCShapCLI.exe " + arg) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["QDLL_DATA"] = data;
            Process process = Process.Start(info);
            Assert.StartsWith("IPv6", process.StandardOutput.ReadLine());
            Assert.Equal("Press <ENTER> to shutdown", process.StandardOutput.ReadLine());
            // Each argument is placed raw inside value, so a case can carry its own type tag, as
            // with i4 and int for sum.
            Assert.Contains(answer, new WebClient().UploadString("http://127.0.0.1:" + port + "/qremoteapi.rem", "<methodCall><methodName>" + method + "</methodName><params>" + string.Concat(args.Select(a => "<param><value>" + a + "</value></param>")) + "</params></methodCall>"));
            process.StandardInput.WriteLine();
            // Pressing Enter must shut the service down within nine seconds.
            Assert.True(process.WaitForExit(9000));
        }
    }
}
