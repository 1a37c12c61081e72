/*
 * Checks that ServerErrorReporter.ReportError reaches the fixture's web listener at
 * /chat/report_error.php with the code, the app tag the fixture set and the decoded arguments,
 * where "+" becomes a space.
 */
using System;
using System.Collections.Specialized;
using Common.Util;
using Xunit;

namespace Common.Tests
{
    [Collection("Loopback")]
    public class ErrorReporterTests
    {
        private readonly WebStandIn web;

        public ErrorReporterTests(LoopbackFixture fixture)
        {
            web = fixture.Web;
        }

        [Fact]
        public void ReportReachesTheServerWithCodeAndArguments()
        {
            ServerErrorReporter.ReportError(612, "model_id=42&error_text=No+camera");
            // Other tests may also report errors, so the match picks the report carrying this
            // test's code.
            NameValueCollection report = web.Last("/chat/report_error.php", args => args["code"] == "612");
            Assert.NotNull(report);
            Assert.Equal("performer_app", report["app_type"]);
            Assert.Equal("42", report["model_id"]);
            Assert.Equal("No camera", report["error_text"]);
        }
    }
}
