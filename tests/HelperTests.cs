/*
 * Tests cover address-spec validation, a guard that validation of a long pathological input
 * returns promptly, and decoding of modified UTF-7 IMAP folder names.
 */
using System.Threading.Tasks;
using Xunit;

namespace Priveren.Web.Mail.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Surrounding whitespace and a quoted local part are accepted. A list of two addresses, a
        /// missing side of the @ and a dot right before the @ are rejected.
        /// </summary>
        [Theory]
        [InlineData("jane@example.com", true)]
        [InlineData("  jane.doe+tag@mail.example.com ", true)]
        [InlineData("jane@", false)]
        [InlineData("@example.com", false)]
        [InlineData("jane example.com", false)]
        [InlineData("jane@example.com, bob@example.com", false)]
        [InlineData("\"Jane Doe\"@example.com", true)]
        [InlineData("jane.@example.com", false)]
        public void ValidateAddressSpec(string address, bool valid)
        {
            Assert.Equal(valid, NimAddress.ValidateAddressSpec(address));
        }

        [Fact]
        public async Task ValidateAddressSpecRejectsALongRunAtOnce()
        {
            // Runs on the thread pool so WhenAny can give up after five seconds instead of hanging
            // the test if validation of 40 letters and an open parenthesis takes too long.
            Task<bool> check = Task.Run(() => NimAddress.ValidateAddressSpec(new string('a', 40) + "("));
            Assert.Same(check, await Task.WhenAny(check, Task.Delay(5000)));
            Assert.False(await check);
        }

        [Fact]
        public void DecodeResponseDecodesModifiedUtf7FolderNames()
        {
            NimMailSource source = new NimMailSource(NewUser());
            Assert.Equal("Été", source.decodeResponse("&AMk-t&AOk-"));
            // "&-" decodes to a single literal ampersand.
            Assert.Equal("Tom & Jerry", source.decodeResponse("Tom &- Jerry"));
            Assert.Equal("日本語", source.decodeResponse("&ZeVnLIqe-"));
        }

        private static IMailAPI_NET.UserData NewUser()
        {
            Web.Begin();
            return Web.User();
        }
    }
}
