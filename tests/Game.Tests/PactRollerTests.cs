/*
 * Tests that PactRoller moves pacts from a shared deck list into fixed hand slots. Each successful
 * draw removes the pact from the deck, and a reroll of a filled slot puts the old pact back in the
 * deck. The roller keeps its state between calls, so disabling rolls affects every later call in
 * the same test.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Pact;
using Pact.PactPoolHelpers;
using Xunit;

namespace Game.Tests
{
    public class PactRollerTests
    {
        /// <summary>
        /// Minimal pact whose description is its ID and whose effect completes at once, so only the
        /// rolling logic is tested.
        /// </summary>
        private sealed class TestPact : PactBase
        {
            public TestPact(string pactID, BaseSystem.Rarity rarity = BaseSystem.Rarity.Common)
                : base(new PactProperty(pactID, false, BaseSystem.Patron.Gehenna, Rarity: rarity, PactID: pactID)) { }
            protected override string GenerateDescription() => GetPactID();
            public override UniTask ExecuteEffect() => UniTask.CompletedTask;
        }

        [Fact]
        public void RollPact_RerollPutsThePreviousPactBack_AndOnlySystemRollsPassWhileDisabled()
        {
            var a = new TestPact("A");
            var b = new TestPact("B");
            var c = new TestPact("C");
            var deck = new List<PactBase> { a, b, c };
            var hand = new PactBase[2];
            var roller = new PactRoller(null);

            Assert.True(roller.RollPact(0, true, deck, hand, true));
            Assert.True(roller.RollPact(1, true, deck, hand, true));
            // Two draws from three pacts leave one in the deck, and the distinct IDs show that no
            // pact was drawn twice.
            Assert.Single(deck);
            Assert.NotEqual(hand[0].GetPactID(), hand[1].GetPactID());

            // A player reroll of an unused pact draws the one left and puts the old one back.
            var previous = hand[0];
            var remaining = deck[0];
            // Only one pact is left in the deck, so this reroll must draw it, and the deck then
            // holds just the returned pact.
            Assert.True(roller.RollPact(0, false, deck, hand, false));
            Assert.Same(remaining, hand[0]);
            Assert.Equal(new[] { previous }, deck);

            roller.EnableRoll(false);
            Assert.False(roller.CanRoll());
            Assert.False(roller.RollPact(0, false, deck, hand, false));
            // While rolling is disabled, only the call with both flags true succeeds; it draws the
            // returned pact back and empties the deck.
            Assert.True(roller.RollPact(0, true, deck, hand, true));
            Assert.Same(previous, hand[0]);
            Assert.Empty(deck);
        }

        [Fact]
        public void SetRollRateCommonOnly_DrawsOnlyCommonPacts()
        {
            var deck = new List<PactBase> { new TestPact("Rare", BaseSystem.Rarity.Rare), new TestPact("Common") };
            var hand = new PactBase[1];
            var roller = new PactRoller(null);

            roller.SetRollRateCommonOnly();

            // With the first of the five rates at 100 and the rest at 0, the Rare pact cannot be
            // drawn.
            Assert.Equal(new[] { 100, 0, 0, 0, 0 }, roller.GetCurrentRates());
            Assert.True(roller.RollPact(0, true, deck, hand, true));
            Assert.Equal("Common", hand[0].GetPactID());
        }
    }
}
