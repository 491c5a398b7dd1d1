/*
 * Checks TGarnofenDigest against fixed digests for a body, an empty body, a null body and a driver
 * code of another length. CreateDigest returns the timestamp it was given, then the uppercase hex
 * digest.
 */
using QuaviRen;
using Xunit;

namespace Zarya.Tests
{
    // Expected values computed outside the class (Python hashlib/hmac): PBKDF2-HMAC-SHA1, 8192
    // iterations, salt = the 20 bytes of the driver code, then HMAC-SHA1 of date+method+address+body.
    public class TGarnofenDigestTests
    {
        const string Code = "4K7Q-9ZXC-M2BD-T8RW-5HJN-3VPE-6GYA-1SF0";
        const string Date = "2026-12-13T10:20:30";
        const string Addr = "/components/alarm/api";

        [Fact]
        public void CreateDigest_ReturnsTimestampAndHexDigest()
        {
            var LResult = new TGarnofenDigest("secret", Code, "POST", "{\"a\":1}", Addr, Date).CreateDigest();
            Assert.Equal(new[] { Date, "E49901D576C637FEB7786F3713C65B81B9BDD4CE" }, LResult);
        }

        [Fact]
        public void CreateDigest_EmptyBodyIsLeftOut_OtherCodeLengthGivesZeroSalt()
        {
            // Secret, method, address and timestamp stay the same across these two cases, so only
            // the body and the salt change the result.
            Assert.Equal("71A28A649BE348AC35139ABD7376CBA5669A25BC",
                new TGarnofenDigest("secret", Code, "GET", "", Addr, Date).CreateDigest()[1]);
            Assert.Equal("FACC4AF30014848197D96E7E34BF0B121DAB13CC",
                new TGarnofenDigest("secret", "4K7Q-9ZXC", "GET", null, Addr, Date).CreateDigest()[1]);
        }
    }
}
