/*
 * Creates a Host and checks through its log that every patch applied with none failing and that
 * the card pool loaded. It then starts a course and waits until hole 1 moves from Warmup to
 * OverviewCountdown.
 */
using HoleBuffs;
using Xunit;

namespace HoleBuffs.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_binds_config_applies_every_patch_and_follows_match_states()
        {
            var host = new Host();
            Assert.True(Host.Logged("patches applied, 0 failed."));
            Assert.True(Host.Logged("Loaded with 136 cards in 6 classes."));
            CourseManager.StandInStartCourse();
            Assert.True(Host.RunUntil(() => Host.Logged("Hole 1: Warmup -> OverviewCountdown")));
            Assert.True(Host.Logged("Course start (hole 1 overview)."));
        }
    }
}
