/*
 * Covers the utility helpers: the two keyed mix encodings round-trip, MD5 output is formatted as
 * hex, text is parsed leniently into numbers, and file logging is filtered by level. The logging
 * test changes the static ErrorManager.LogLevel and registers a log file. It undoes both in a
 * finally block, so other tests keep the earlier level and no stray log file.
 */
using System;
using System.IO;
using Common.Util;
using Xunit;

namespace Common.Tests
{
    public class UtilTests
    {
        [Fact]
        public void MixEncodingsRoundTripAndAreSafeInUrlsAndXml()
        {
            // The value mixes '=', '&', a space, a non-ASCII letter, quotes and angle brackets,
            // all of which would need escaping in a URL or XML.
            string value = "model_id=42&name=Zoë <\"x\">";
            string md5Mix = Crypt.MD5MixEncrypt(value, "key");
            string shuffleMix = Crypt.ShuffleMixEncrypt(value, "key");

            Assert.Equal(value, Crypt.MD5MixDecrypt(md5Mix, "key"));
            Assert.Equal(value, Crypt.ShuffleMixDecrypt(shuffleMix, "key"));
            // A wrong key must not give back the plain text.
            Assert.NotEqual(value, Crypt.MD5MixDecrypt(md5Mix, "other"));
            foreach (string enc in new[] { md5Mix, shuffleMix })
            {
                // Both escapers must leave the output unchanged, so the encoded text only uses
                // characters that need no escape in a URL component or in XML.
                Assert.Equal(enc, Uri.EscapeDataString(enc));
                Assert.Equal(enc, System.Security.SecurityElement.Escape(enc));
            }
        }

        [Fact]
        public void MD5HexIsLowerCase()
        {
            // "abc" is the standard MD5 test vector; the digest is expected in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Crypt.ByteArrayToHexString(Crypt.MD5hash("abc")));
        }

        [Fact]
        public void StrToIntRejectsBadTextOutsideTheLogLevelRange()
        {
            // Surrounding spaces are ignored.
            Assert.Equal(4, Conversion.StrToInt(" 4 "));
            int bad = Conversion.StrToInt("five");
            // Whatever bad text yields must fall outside 0 to 5, so it can never be read as a
            // valid log level.
            Assert.True(bad < 0 || bad > 5);
            Assert.Equal(1234567890123L, Conversion.StrToLong("1234567890123"));
        }

        [Fact]
        public void LogFileGetsOnlyLinesAtOrBelowLogLevel()
        {
            // A fresh, uniquely named folder keeps this log file apart from other runs.
            string dir = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int oldLevel = ErrorManager.LogLevel;
            try
            {
                // With level 2, the level-3 line is dropped and the level-2 and level-1 lines are
                // written.
                ErrorManager.LogLevel = 2;
                Assert.True(ErrorManager.AddLogFile("PALog.txt", dir));
                ErrorManager.LogMessage(3, "too verbose");
                // LogError writes the header and the text joined with no separator.
                ErrorManager.LogError(2, "header: ", "kept line");
                // LogMessage fills in the format arguments before writing.
                ErrorManager.LogMessage(1, "formatted {0}", "line");
                string text = File.ReadAllText(Path.Combine(dir, "PALog.txt"));
                Assert.DoesNotContain("too verbose", text);
                Assert.Contains("header: kept line", text);
                Assert.Contains("formatted line", text);
            }
            finally
            {
                // The log file is unregistered before its folder is deleted.
                ErrorManager.DeleteLogFile("PALog.txt", dir);
                ErrorManager.LogLevel = oldLevel;
                Directory.Delete(dir, true);
            }
        }
    }
}
