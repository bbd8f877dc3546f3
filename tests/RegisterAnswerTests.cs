/*
 * Checks how the plug-in recovers when the register answers with an error status, by making the
 * register fail on purpose and counting the requests it received by operation code. Restarting the
 * register double drops its session. FaultyProxy sits between the plug-in and the register and
 * itself answers the first sale or report requests with a fault status, so those requests never
 * reach the register. Its background thread forwards one request per connection. It holds each
 * connection until the test sets Target, which lets the plug-in be created on the proxy's port
 * before the register's port is known.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using TorvoNiaDevice;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>The register's answers that the processor recovers from: 102, 105 and 155.</summary>
    public class RegisterAnswerTests
    {
        [Fact]
        public void SessionLostInARestartIsRenewedAndTheChequeRepeated()
        {
            using (var run = new PluginRun())
            {
                run.Cheque(PluginRun.Order(5000m));
                var port = run.Server.Port;
                // The new register listens on the old port, so the plug-in reconnects with a
                // session that the new register never issued.
                run.Server.Dispose();
                run.Server = new RegisterServer(PluginRun.Register().With(s => s.Port = port));

                run.Cheque(PluginRun.Order(5000m));

                // One code 2 request and one receipt on the new register show that the session was
                // renewed and the sale sent again.
                Assert.Single(run.Requests(2));
                Assert.Single(run.Server.Receipts);
            }
        }

        [Fact]
        public void PasswordKeyOperationIsRepeatedWithThePasswordKeyAfterASync()
        {
            using (var proxy = new FaultyProxy())
            using (var run = new PluginRun(port: proxy.Port))
            {
                proxy.Target = run.Server.Port;
                run.Cheque(PluginRun.Order(5000m));
                run.Server.Dispose();
                // A fresh register on a new port, reached through the proxy, which answers the
                // first report request with 155 itself.
                run.Server = new RegisterServer(PluginRun.Register());
                proxy.Target = run.Server.Port;
                proxy.ReportFaults = 1;

                run.Processor.DoXReport(new Data.Device.Tasks.XReportTask(), new User(), run.View);

                // The register sees the sync and only one report, because the faulted report
                // stopped at the proxy.
                Assert.Single(run.Requests(14));
                Assert.Single(run.Requests(9));
            }
        }

        [Fact]
        public void MalformedJsonAnswerIsRetriedAfterANewLogin()
        {
            using (var proxy = new FaultyProxy())
            using (var run = new PluginRun(port: proxy.Port))
            {
                proxy.Target = run.Server.Port;
                // The proxy answers the first sale with 105 and an empty payload.
                proxy.SaleFaults = 1;

                run.Cheque(PluginRun.Order(5000m));

                Assert.Single(run.Server.Receipts);
                // The new login shows up as a second code 2 request ahead of the repeated sale.
                Assert.True(run.Requests(2).Count >= 2);
            }
        }

        [Fact]
        public void SyncRequiredIsSynchronisedAndTheSaleRepeated()
        {
            // This register double refuses the first sale until it is synchronised, so two sales
            // arrive but only one receipt is kept.
            using (var run = new PluginRun(register => register.SyncRequired = true))
            {
                run.Cheque(PluginRun.Order(5000m));

                Assert.Single(run.Requests(14));
                Assert.Equal(2, run.Requests(4).Count);
                Assert.Single(run.Server.Receipts);
            }
        }

        /// <summary>Passes packets to the register, answering the first sales with 105 and the first reports with 155 instead.</summary>
        private sealed class FaultyProxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which Port reads back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

            public FaultyProxy()
            {
                listener.Start();
                // Accepts one connection at a time. When Dispose stops the listener,
                // AcceptTcpClient throws and the empty catch ends the thread. Being a background
                // thread, it does not keep the test process alive.
                new Thread(() =>
                {
                    try
                    {
                        while (true) Serve(listener.AcceptTcpClient());
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
            public int Target { get; set; }
            public int SaleFaults { get; set; }
            public int ReportFaults { get; set; }

            /// <summary>
            /// Loops because a single Read can return fewer bytes than asked for; the result holds
            /// exactly count bytes.
            /// </summary>
            private static byte[] Read(NetworkStream stream, int count)
            {
                var buffer = new byte[count];
                for (var read = 0; read < count;) read += stream.Read(buffer, read, count - read);
                return buffer;
            }

            private void Serve(TcpClient client)
            {
                using (client)
                {
                    var stream = client.GetStream();
                    // A request has a 12-byte header, with the operation code at index 8 and the
                    // payload length, big-endian, in bytes 10 and 11.
                    var header = Read(stream, 12);
                    var request = header.Concat(Read(stream, (header[10] << 8) | header[11])).ToArray();
                    // The operation code is checked before the counter, so only matching requests
                    // use up a fault; with SaleFaults at 1, the first sale sees 1 > 0 and fails,
                    // and the second sees 0 and passes.
                    if ((header[8] == 4 && SaleFaults-- > 0) || (header[8] == 9 && ReportFaults-- > 0))
                    {
                        // An 11-byte answer header with the status in byte 6 and zero length in
                        // bytes 7 and 8, so no payload follows.
                        var fault = new byte[] { 0, 6, 1, 0, 0, 0, (byte)(header[8] == 4 ? 105 : 155), 0, 0, 0, 0 };
                        stream.Write(fault, 0, fault.Length);
                        return;
                    }
                    while (Target == 0) Thread.Sleep(10);
                    using (var register = new TcpClient("127.0.0.1", Target))
                    {
                        var target = register.GetStream();
                        target.Write(request, 0, request.Length);
                        var answer = Read(target, 11);
                        // An answer has an 11-byte header, with its payload length, big-endian, in
                        // bytes 7 and 8.
                        answer = answer.Concat(Read(target, (answer[7] << 8) | answer[8])).ToArray();
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }

            public void Dispose() => listener.Stop();
        }
    }

    internal static class SettingsExtensions
    {
        /// <summary>
        /// Changes the settings in place and returns the same object, so settings can be adjusted
        /// inside a constructor call.
        /// </summary>
        public static RegisterSettings With(this RegisterSettings settings, Action<RegisterSettings> change)
        {
            change(settings);
            return settings;
        }
    }
}
