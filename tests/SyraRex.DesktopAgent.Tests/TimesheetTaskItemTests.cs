/*
 * Checks when a task row asks for a reason: only when the hours entered go past its allocation,
 * and the change is raised through PropertyChanged.
 */
using System.Collections.Generic;
using SyraRex.DesktopAgent.Models;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class TimesheetTaskItemTests
    {
        [Fact]
        public void ReasonIsRequiredOnlyOnceHoursPassTheAllocation()
        {
            var task = new TimesheetTaskItem { AllocatedHours = 4, InputHours = 4 };
            var changed = new List<string?>();
            task.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Hours equal to the allocation (4 of 4) need no reason.
            Assert.False(task.RequiresReason);

            // Going to 4.5 past the 4 allocated turns the rule on.
            task.InputHours = 4.5;
            Assert.True(task.RequiresReason);
            Assert.Contains(nameof(TimesheetTaskItem.RequiresReason), changed);

            // An added task has no allocation to pass.
            Assert.False(new TimesheetTaskItem { AllocatedHours = 0, InputHours = 6 }.RequiresReason);
        }
    }
}
