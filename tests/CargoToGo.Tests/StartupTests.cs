/*
 * Starts the plug-in once and checks its log for Awake finishing, features starting and no Harmony
 * patching failure.
 */
using UnityEngine;
using Xunit;

namespace CargoToGo.Tests
{
    public class StartupTests
    {
        [Fact]
        public void Awake_finishes_with_patches_applied_and_features_started()
        {
            var plugin = Loader.Start();
            // On failure every captured log line is shown.
            Assert.True(Loader.Logged("Plugin: Awake finished"), string.Join("\n", Loader.Lines));
            Assert.True(Loader.Logged("features started"), string.Join("\n", Loader.Lines));
            Assert.False(Loader.Logged("Harmony patching failed"));
            Object.Destroy(plugin.gameObject);
        }
    }
}
