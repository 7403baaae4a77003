/*
 * Checks that two wireless capability objects built without lists collapse into one hash-set
 * entry, which requires equal hash codes and Equals returning true.
 */
using System.Collections.Generic;
using HLAPI.Wireless;
using Xunit;

namespace HLAPI.Tests
{
    public class WirelessTests
    {
        [Fact]
        public void CapabilitiesWithoutListsAreEqualAndHashAlike()
        {
            HashSet<WirelessCapabilities> set = new HashSet<WirelessCapabilities> { new WirelessCapabilities(), new WirelessCapabilities() };
            Assert.Single(set);
        }
    }
}
