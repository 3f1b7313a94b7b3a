using System.Linq;
using System.Reflection;
using TeldaVan.Core.Project;
using Xunit;

namespace TeldaVan.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void NewUserGetsTheFreeProductWithoutProFeatures()
        {
            // Expects that no licence is stored for the user running the tests.
            var info = Licensing.GetLicenseInfo();
            Assert.Equal("FREE", info.Product);
            Assert.Equal("EXPRESS", info.ProductTitle);
            Assert.False(info.LicenseValid);
            Assert.False(info.TrialActive);
            Assert.True(info.StartBoxRequired);

            // Every public static string of Features except the three listed must belong to PRO
            // and be unavailable here.
            var proFeatures = typeof(Features).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => (string)f.GetValue(null))
                .Except(new[] { Features.MaxDocumentsCount, Features.RequireEmail, Features.AutoActivateTrial }).ToList();
            foreach (var feature in proFeatures)
            {
                Assert.True(Licensing.ProductByName["PRO"].Features.ContainsKey(feature), feature);
                Assert.False(Licensing.HasFeature(feature), feature);
            }
            // An empty or null feature name counts as granted.
            Assert.True(Licensing.HasFeature(""));
            Assert.True(Licensing.HasFeature(null));
            Assert.True(Licensing.AllowAddDocument(1000));
            Assert.False(Licensing.EmailMissing);
        }

        [Theory]
        [InlineData("abc")]
        [InlineData("")]
        [InlineData("12")]
        [InlineData("-1234567890")]
        [InlineData("1234567890")]
        [InlineData("99999999999999999999")]
        public void InvalidLicenceIsRejected(string licence)
        {
            // Covers text, empty input, too few digits, a negative number and a 20-digit value
            // above Int64's maximum of 9223372036854775807. All get the same message.
            string message;
            Assert.False(Licensing.CheckLicense(licence, out message));
            Assert.Equal("Invalid license", message);
        }
    }
}
