// Tests: rules carried by members added to the game's own types (boot session stop, opposite direction, encyclopedia catalog gate).
using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Map.Directions;
using Scene.Initializer;
using Utility.SaveData;
using Xunit;

namespace Game.Tests
{
    public class MembersTests
    {
        [Fact]
        public async Task BootStepAfterAFailedStepIsStoppedWithoutRunning()
        {
            var session = new BootLoadSession();
            session.Plan("Tags", "Items");
            await session.RunStepAsync("Tags", () => throw new InvalidOperationException("bundle unreadable"), CancellationToken.None);

            bool itemsRan = false;
            await session.RunStepAsync("Items", () =>
            {
                itemsRan = true;
                return UniTask.CompletedTask;
            }, CancellationToken.None);

            Assert.False(itemsRan);
            Assert.True(session.IsStopped);
            string report = session.BuildReport();
            Assert.Contains("Tags: failed", report);
            Assert.Contains("Items: stopped", report);
        }

        [Fact]
        public void RelativeBackIsTheOppositeOfTheGoingDirection()
        {
            Assert.Equal(Direction4.West, DirectionCalc.GetDirection4FromRelative(Direction4.East, RelativeDirection.Back));
        }

        [Fact]
        public void EncyclopediaCatalogIsNotBuiltBeforeTheMastersLoad()
        {
            // The masters load once a process, so an earlier test may have loaded them: the pact master's
            // flag is held off for this test and put back afterwards.
            var flag = typeof(Pact.MasterData.PactMaster).GetField("_isInitialized",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var before = flag.GetValue(null);
            try
            {
                flag.SetValue(null, false);
                Assert.False(EncyclopediaCatalogProvider.TryCreateActiveCatalog(out var catalog));
                Assert.Null(catalog);
            }
            finally
            {
                flag.SetValue(null, before);
            }
        }
    }
}
