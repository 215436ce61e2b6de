/*
 * Runs the stub host's Program.Run end to end, each case on a fresh in-memory OrganizationService,
 * and checks the exit code and the last line printed. A target that is not a salesorder must pass
 * with 0. A salesorder must be refused with 1 when the licence is missing, empty, inactive or
 * expired. Licences are encrypted with the plug-in's own EncryptString and stored through
 * --license, and the expired case reads the record back to check its text now says inactive.
 */
using CrmHost;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using Xunit;

namespace PALicense.Tests
{
    public class CrmHostTests
    {
        private const string NoLicence = "Purchase Assistant Plugin: There is no license. Please activate license.";
        private const string Activate = "Purchase Assistant Plugin: Please activate license.";

        /// <summary>
        /// Console.Out is restored in finally, so a failing exit-code assertion still leaves later
        /// tests writing to the real console.
        /// </summary>
        private static string Run(int exitCode, OrganizationService service, params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(exitCode, Program.Run(args, service));
                return output.ToString();
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void TargetThatIsNotASalesOrderPassesUntouched()
        {
            Assert.EndsWith("Update allowed." + Environment.NewLine, Run(0, new OrganizationService(), "account", "1"));
        }

        [Fact]
        public void MissingLicenceIsRefused()
        {
            // Only the ending is checked because other lines may be printed first; here no licence
            // record exists at all.
            Assert.EndsWith(NoLicence + Environment.NewLine, Run(1, new OrganizationService(), "salesorder", "100001", "Complete", "Complete"));

            var service = new OrganizationService();
            // A licence record whose new_value is null must give the same message as having no
            // record.
            service.Create(new Entity("new_briritiadata") { ["new_product"] = "dynamiccrm-purchasingassistant", ["new_value"] = null });
            Assert.EndsWith(NoLicence + Environment.NewLine, Run(1, service, "salesorder", "4", "Canceled"));
        }

        [Fact]
        public void InactiveLicenceIsRefused()
        {
            string licence = new ValidatePASalesOrder().EncryptString("{\"IsActive\":false}");
            Assert.EndsWith(Activate + Environment.NewLine, Run(1, new OrganizationService(), "--license", licence, "salesorder", "4", "Canceled"));
        }

        [Fact]
        public void ExpiredLicenceIsRefusedAndSwitchedOff()
        {
            var plugin = new ValidatePASalesOrder();
            var service = new OrganizationService();
            string licence = plugin.EncryptString("{\"IsActive\":true,\"ExpiryDate\":\"2020-01-31\"}");
            Assert.EndsWith(Activate + Environment.NewLine, Run(1, service, "--license", licence, "salesorder", "100001", "Complete"));

            var query = new QueryExpression("new_briritiadata") { ColumnSet = new ColumnSet("new_value") };
            // Entities[0] is the single licence record that --license created.
            string stored = (string)service.RetrieveMultiple(query).Entities[0]["new_value"];
            Assert.Contains("\"IsActive\":false", plugin.DecryptString(stored));
        }
    }
}
