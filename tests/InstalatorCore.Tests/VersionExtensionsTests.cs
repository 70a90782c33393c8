/*
 * Tests dependency resolution over a small version graph. Version 1 depends on 2 plainly, on 4
 * with AutoSelection and on 5 with PromptSelection, and 2 depends on 3. GetAllDependencies is
 * expected to return only the plain chain, in the order kadry then sql, leaving out the auto- and
 * prompt-selected versions. ConvertToComponent is expected to find the component whose version
 * list contains the given version.
 */
using InstalatorCore.Components;
using InstalatorCore.Components.DatabaseEntities;
using InstalatorCore.Extensions;
using System.Collections.Generic;
using Xunit;

namespace InstalatorCore.Tests
{
    public class VersionExtensionsTests
    {
        [Fact]
        public void GetAllDependencies_FollowsPlainDependencies_AndConvertToComponentFindsTheOwner()
        {
            var sql = new ComponentVersion { Id = 3 };
            var kadry = new ComponentVersion { Id = 2, Depends = new List<Depends> { new Depends { DependencyId = 3 } } };
            var demo = new ComponentVersion { Id = 4 };
            var driver = new ComponentVersion { Id = 5 };
            var mobile = new ComponentVersion
            {
                Id = 1,
                Depends = new List<Depends>
                {
                    new Depends { DependencyId = 2 },
                    new Depends { DependencyId = 4, AutoSelection = true },
                    new Depends { DependencyId = 5, PromptSelection = true }
                }
            };
            var versions = new[] { mobile, kadry, sql, demo, driver };
            var components = new[]
            {
                new Component { Id = 10, ComponentVersion = new List<ComponentVersion> { mobile, demo, driver } },
                new Component { Id = 20, ComponentVersion = new List<ComponentVersion> { kadry, sql } }
            };

            Assert.Equal(new[] { kadry, sql }, mobile.GetAllDependencies(versions));
            Assert.Equal(20, sql.ConvertToComponent(components).Id);
        }
    }
}
