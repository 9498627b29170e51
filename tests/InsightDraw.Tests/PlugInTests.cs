/*
 * Loads the plug-in assembly and checks three things: it returns Success, it sets the static
 * instance, and it registers exactly these five commands, listing the registered names if the sets
 * differ.
 */
using System.Collections.Generic;
using InsightDraw.Commands;
using Rhino.Commands;
using Rhino.PlugIns;
using Xunit;

namespace InsightDraw.Tests
{
    public class PlugInTests
    {
        [Fact]
        public void LoadingThePlugInSetsItsInstanceAndRegistersTheFiveCommands()
        {
            Assert.Equal(LoadReturnCode.Success, PlugIn.LoadPlugIn(typeof(InsightDrawPlugin).Assembly, out _));
            Assert.NotNull(InsightDrawPlugin.Instance);
            var names = new HashSet<string> { "ExtendEnd", "Inspect", "PolylineFillet", "PolyOffset", "SegmentSlide" };
            Assert.True(names.SetEquals(Command.GetCommandNames()), string.Join(", ", Command.GetCommandNames()));
        }
    }
}
