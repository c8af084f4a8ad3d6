using L2.Data.Common;
using Xunit;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class ContentHooksTests
    {
        [Fact]
        public void Paths_pass_through_and_nothing_is_pending_until_the_updater_wires_its_hooks()
        {
            Assert.Equal("/cd/Npcs/a.glb", ContentHooks.Disk("/cd", "/cd/Npcs/a.glb"));
            Assert.False(ContentHooks.Pending("/cd", "/cd/Npcs/a.glb"));
            var asked = new System.Collections.Generic.List<string>();
            ContentHooks.DiskHook = (root, p) => p.Replace(root, root + "/dl");
            ContentHooks.PendingHook = (root, p) => { asked.Add(p); return p.EndsWith(".glb"); };
            try
            {
                Assert.Equal("/cd/dl/Npcs/a.glb", ContentHooks.Disk("/cd", "/cd/Npcs/a.glb"));
                Assert.True(ContentHooks.Pending("/cd", "/cd/Npcs/a.glb"));
                Assert.False(ContentHooks.Pending("/cd", "/cd/Npcs/index.json"));
                Assert.Equal(2, asked.Count);   // every question reaches the updater, which records it
            }
            finally { ContentHooks.DiskHook = null; ContentHooks.PendingHook = null; }
        }
    }
}
