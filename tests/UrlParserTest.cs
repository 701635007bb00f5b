using System;
using sp_net_client;
using Xunit;

namespace QUAVAVAN.Podpis.Tests
{
    public class UrlParserTest
    {
        [Fact]
        public void parsesServerPathRoomAndCertificate()
        {
            QuavavanPodpisUrlParser parser = new QuavavanPodpisUrlParser("quavavan-podpis://podpis.test:8443/sp/app?roomId=r1&certificateId=c9");
            // The server value keeps the host, port and path but drops the scheme and the query.
            Assert.Equal("podpis.test:8443/sp/app", parser.server);
            Assert.Equal("/sp/app", parser.path);
            Assert.Equal("r1", parser.roomId);
            Assert.Equal("c9", parser.certificateId);
        }

        [Fact]
        public void rejectsOtherSchemes()
        {
            // Assert.Throws needs exactly Exception, so a subclass thrown by the parser fails this
            // test.
            Exception e = Assert.Throws<Exception>(() => new QuavavanPodpisUrlParser("http://x"));
            Assert.Equal("Malformed quavavan-podpis:// URL: http://x", e.Message);
        }
    }
}
