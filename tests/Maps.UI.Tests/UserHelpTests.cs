/*
 * Checks that the help view model returns to its start address after navigating elsewhere, raising
 * a UserHelpAddress change once for the navigation and once more for going home.
 */
using System.Collections.Generic;
using Maps.UI.ViewModels;
using Xunit;

namespace Maps.UI.Tests
{
    public class UserHelpTests
    {
        [Fact]
        public void GoHomeCommandBringsTheHelpBackToItsStartPage()
        {
            var help = new UserHelpViewModel("guide/index.html");
            var changed = new List<string>();
            help.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            help.UserHelpAddress = "guide/stitching.html";
            help.GoHomeCommand.Execute(null);

            Assert.Equal("guide/index.html", help.UserHelpAddress);
            Assert.Equal(new[] { "UserHelpAddress", "UserHelpAddress" }, changed);
        }
    }
}
