/*
 * Tests NetHelper's IP address lookup against a local process that a class fixture starts on a
 * free port. Each lookup points WebRequest.DefaultWebProxy at that port, so the library's HTTP
 * request is answered locally, and puts the previous proxy back afterward. The cases cover
 * addresses in two known ranges, a failure reply, a malformed address and an empty address.
 */
using System;
using System.Diagnostics;
using System.Net;
using FensaVo.Base.Net;
using Xunit;

namespace FensaVo.Tests
{
    /// <summary>Runs the IP information stand-in and points WebRequest at it as the proxy.</summary>
    public class IpInfoServiceFixture : IDisposable
    {
        private Process m_Service;
        public int Port { get; } = TestHelper.FreePort();

        public IpInfoServiceFixture()
        {
            m_Service = TestHelper.StartExe("IpInfoService.exe", Port.ToString());
            // Blocks until the process prints its first line of output, so no test sends a request
            // before then.
            m_Service.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Kill ends the process, and Dispose then releases the Process object.
            m_Service.Kill();
            m_Service.Dispose();
        }
    }

    public class NetHelperTests : IClassFixture<IpInfoServiceFixture>
    {
        private IpInfoServiceFixture m_Fixture;

        public NetHelperTests(IpInfoServiceFixture fixture)
        {
            m_Fixture = fixture;
        }

        private IPAddrInfo Lookup(string ip)
        {
            IWebProxy old = WebRequest.DefaultWebProxy;
            // DefaultWebProxy is process-wide, so the finally block restores the old proxy even
            // when the lookup throws.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", m_Fixture.Port);
            try
            {
                return NetHelper.GetIpAddrInfoByTaobao(ip);
            }
            finally
            {
                WebRequest.DefaultWebProxy = old;
            }
        }

        [Fact]
        public void GetIpAddrInfo_IpInRange_GivesItsRegionId()
        {
            // region_id is compared as the string taken from the reply.
            Assert.Equal("310000", Lookup("58.40.1.2").region_id);
        }

        [Fact]
        public void GetIpAddrInfo_HongKongRange_IsMappedToItsDivisionCode()
        {
            Assert.Equal("810000", Lookup("1.64.0.9").region_id);
        }

        [Fact]
        public void GetIpAddrInfo_FailureCode_OrEmptyIp_GivesNull()
        {
            // A failure reply and a malformed address both give null rather than an exception.
            Assert.Null(Lookup("2.2.2.2"));
            Assert.Null(Lookup("1.2.3"));
            // no request: the proxy is a port where nothing listens
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", TestHelper.FreePort());
            try
            {
                // The empty address must give null without any request, because nothing listens at
                // this proxy port to answer one.
                Assert.Null(NetHelper.GetIpAddrInfoByTaobao(""));
            }
            finally
            {
                WebRequest.DefaultWebProxy = null;
            }
        }
    }
}
