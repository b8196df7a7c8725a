/*
 * Checks the vCenter helpers that work on strings alone: parsing and rebuilding appliance type
 * values, formatting certificate thumbprints, parsing version text, and building the plugin URL
 * inside the vCenter UI for a given vCenter version.
 */
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.Appliance;
using Xunit;

namespace MiveRel.vCenterPlugin.Tests.Rules
{
    /// <summary>002's rules that need no vCenter: appliance type values, thumbprints, versions, plugin URLs.</summary>
    public class VCenterUtilsRulesTests
    {
        /// <summary>
        /// The name keeps any inner colons, so the uid follows the first colon after the prefix and
        /// the version follows the last one. A blank uid parses but is not valid, while a value
        /// without the prefix, or null, gives all-null parts.
        /// </summary>
        [Theory]
        [InlineData("appliance:uid-1:MiveRel VSAN:101", true, "uid-1", "MiveRel VSAN", "101")]
        [InlineData("appliance:uid-1:name:with:colons:2.0", true, "uid-1", "name:with:colons", "2.0")]
        [InlineData("appliance: :name:1.0", false, " ", "name", "1.0")]
        [InlineData("MANIFEST_SERVER", false, null, null, null)]
        [InlineData(null, false, null, null, null)]
        public void Appliance_type_value_is_parsed_and_written_back(string value, bool valid, string uid, string name, string version)
        {
            var type = VCenterApplianceType.ParseApplianceTypeValue(value);

            Assert.Equal((valid, uid, name, version), (type.IsValid(), type.ApplianceUID, type.ApplianceName, type.ApplianceVersion));
            // IsApplianceType follows whether a uid was parsed, not validity, so the blank uid
            // case still counts. Whenever a uid was parsed, ToApplianceTypeValue must rebuild the
            // exact input.
            Assert.Equal(uid != null, VCenterApplianceType.IsApplianceType(value));
            if (uid != null)
                Assert.Equal(value, type.ToApplianceTypeValue());
        }

        /// <summary>
        /// Bare hex is split into colon-separated pairs, so AABBCC0102 gives AA:BB:CC:01:02. Text
        /// that already has colons, empty text and null come back unchanged.
        /// </summary>
        [Theory]
        [InlineData("AABBCC0102", "AA:BB:CC:01:02")]
        [InlineData("AA:BB:CC:01:02", "AA:BB:CC:01:02")]
        [InlineData("", "")]
        [InlineData(null, null)]
        public void Thumbprint_is_formatted_with_colons(string thumbprint, string expected) =>
            Assert.Equal(expected, VCenterUtils.FormatThumbprint(thumbprint));

        /// <summary>
        /// Surrounding spaces, a leading v and trailing text are dropped, and each part is read as
        /// a number, so 01000 becomes 1000. Text with no version, and null, give null.
        /// </summary>
        [Theory]
        [InlineData("7.0.3", "7.0.3")]
        [InlineData(" v8.0.2 ", "8.0.2")]
        [InlineData("6.7.0 (build)", "6.7.0")]
        [InlineData("7.0.3.01000", "7.0.3.1000")]
        [InlineData("version", null)]
        [InlineData(null, null)]
        public void Version_is_parsed_from_text(string text, string expected) =>
            Assert.Equal(expected, VCenterUtils.ParseVersion(text)?.ToString());

        /// <summary>
        /// Null and 6.7.0 give the hash-route URL with no appliance. 7.0.2 gives the plugin app
        /// path with an appliance query. From 7.0.3 up, including 7.1 and 8.0.2, the view id also
        /// gains a VC~ prefix.
        /// </summary>
        [Theory]
        [InlineData(null, "https://127.0.0.2/ui/#?extensionId=com.p~HOME_VIEW~~HOME_VIEW")]
        [InlineData("6.7.0", "https://127.0.0.2/ui/#?extensionId=com.p~HOME_VIEW~~HOME_VIEW")]
        [InlineData("7.0.2", "https://127.0.0.2/ui/app/plugin/com.p/com.p~HOME_VIEW~~HOME_VIEW?appliance=a1")]
        [InlineData("7.0.3", "https://127.0.0.2/ui/app/plugin/com.p/VC~com.p~HOME_VIEW~~HOME_VIEW?appliance=a1")]
        [InlineData("7.1", "https://127.0.0.2/ui/app/plugin/com.p/VC~com.p~HOME_VIEW~~HOME_VIEW?appliance=a1")]
        [InlineData("8.0.2", "https://127.0.0.2/ui/app/plugin/com.p/VC~com.p~HOME_VIEW~~HOME_VIEW?appliance=a1")]
        public void Plugin_url_within_vcenter_follows_the_vcenter_version(string version, string expected) =>
            Assert.Equal(expected, VCenterUtils.BuildPluginUrlWithinVCenter(version, "127.0.0.2", "com.p", "a1"));
    }
}
