using Microsoft.Crm.Sdk.Samples;
using Xunit;

namespace PALicense.Tests
{
    public class LicenseTextTests
    {
        // Made outside the code: openssl enc -aes-256-cbc, key = SHA-256 of the key string, all-zero IV, Base64.
        private const string Inactive = "mehzkzdw6W9/GHHPlAfy629EZ5gREcyFEqp3C7MDb00=";

        [Fact]
        public void DecryptsAndEncryptsTheLicenceText()
        {
            var plugin = new ValidatePASalesOrder();
            Assert.Equal("{\"IsActive\":false}", plugin.DecryptString(Inactive));
            // Encryption must return exactly the stored text, which holds only because the IV is
            // fixed.
            Assert.Equal(Inactive, plugin.EncryptString("{\"IsActive\":false}"));
        }
    }
}
