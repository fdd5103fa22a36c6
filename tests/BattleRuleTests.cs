/*
 * Runs the battle rules without a scene and checks exact HP, MP, stat and level numbers, with the
 * arithmetic traced in comments beside the asserts. Most tests build actions directly and call
 * Execute or ExecuteWithMpCost on hand-made characters. Others go through GameManager for turn
 * order, target checks, levelling and the card hand. Where a roll matters, ReplayableRandom is
 * reseeded and compared with System.Random under the same seed, so those cases rely on both giving
 * the same sequence. The CSV tests read the Resources files themselves and compare every column
 * against what the loaders return, in both languages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GameForAILogic.GameLogic;
using GameLogic;
using Xunit;

namespace Tests
{
    /// <summary>The battle rules of the first commit, run headless.</summary>
    public class BattleRuleTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so this setup runs before each one. Seeding
        /// ReplayableRandom with 1 makes any roll a test does not reseed repeat from run to run.
        /// </summary>
        public BattleRuleTests()
        {
            UnityViewManager.IsUnityMode = false;
            TestData.NewDataFolder();
            BattleMessage.Initialize("tests");
            ReplayableRandom.Initialize(1);
        }

        /// <summary>
        /// The parameter order here is hp, power, defence, mp, but the Character constructor takes
        /// hp, mp, power, defence, so the arguments are reordered on the way through.
        /// </summary>
        private static Character C(int hp = 100, int power = 10, int defence = 0, int mp = 20)
        {
            return new Character("c", "c", hp, mp, power, defence);
        }

        private static List<Character> L(params Character[] characters)
        {
            return characters.ToList();
        }

        /// <summary>
        /// Team A is list a and team B is list b. Tests that care who moves first read IsTeamATurn
        /// instead of assuming it.
        /// </summary>
        private static GameManager NewGame(List<Character> a, List<Character> b)
        {
            return new GameManager(new Player("A", null, a), new Player("B", null, b));
        }

        /// <summary>Rows of a Resources CSV split on commas, keyed by header name.</summary>
        private static List<Dictionary<string, string>> Rows(string file)
        {
            // Blank lines are dropped before the header is taken, so a trailing empty line never
            // becomes a row.
            var lines = File.ReadAllLines(Path.Combine(UnityEngine.Application.dataPath, "Resources", file)).Where(l => l.Trim().Length > 0).ToList();
            var header = lines[0].Split(',');
            // Zip stops at the shorter of header and fields, so a short row simply lacks the later
            // keys. A field containing a comma would shift every column after it, and a repeated
            // header name makes ToDictionary throw.
            return lines.Skip(1).Select(l => header.Zip(l.Split(',')).ToDictionary(p => p.First.Trim(), p => p.Second.Trim())).ToList();
        }

        [Fact]
        public void SingleAttackIsScaledPowerMinusDefenceFlooredAtZeroAndHitsOnlyWhenTheRollIsBelowAccuracy()
        {
            // Both single-target attack kinds go through the same numbers, each built with 150
            // percent and the accuracy passed in.
            foreach (var make in new Func<double, BaseAction>[]
            {
                acc => new NormalAttackAction("a", "a", 150, acc),
                acc => new DefaultNormalAttackAction("a", "a", 150, acc),
            })
            {
                var user = C(power: 37);
                user.ApplyPowerBuff(3, 2);                 // effective power 37 + 3 = 40
                var target = C(hp: 100, defence: 20);
                make(1.0).Execute(user, L(target));        // 40 * 150 / 100 = 60; 60 - 20 = 40
                Assert.Equal(60, target.Hp);

                var wall = C(hp: 100, defence: 70);
                make(1.0).Execute(user, L(wall));          // 60 - 70 < 0, floored at 0
                Assert.Equal(100, wall.Hp);

                var weak = C(hp: 30, defence: 20);
                make(1.0).Execute(user, L(weak));          // 40 damage on 30 HP: HP stops at 0
                Assert.Equal(0, weak.Hp);
                Assert.False(weak.IsAlive);

                // The first draw of System.Random seeded with 7 is used as the accuracy itself.
                // The hit test is a strict "roll below accuracy", so equal means a miss.
                double roll = new Random(7).NextDouble();
                ReplayableRandom.Initialize(7);
                make(roll).Execute(user, L(target));       // roll == accuracy: miss
                Assert.Equal(60, target.Hp);
                // Reseeding brings the same roll back, so the second attack sees the identical
                // draw with accuracy a hair above it.
                ReplayableRandom.Initialize(7);
                make(roll + 1e-9).Execute(user, L(target)); // roll < accuracy: hit for 40
                Assert.Equal(20, target.Hp);
            }
        }

        [Fact]
        public void DefenceIgnoringAttacksSkipDefenceAndDealAtLeastOne()
        {
            var armoured = C(hp: 100, defence: 100);
            new DefenseIgnoreSingleAttackAction("p", "p", 50, 1.0).Execute(C(power: 40), L(armoured)); // 40 * 50 / 100 = 20
            Assert.Equal(80, armoured.Hp);
            new DefenseIgnoreSingleAttackAction("p", "p", 5, 1.0).Execute(C(power: 10), L(armoured));  // 10 * 5 / 100 = 0, raised to 1
            Assert.Equal(79, armoured.Hp);

            var bare = C(hp: 100, defence: 0);
            var meteor = new DefenseIgnoreAllAttackAction("m", "m", 50, 0, TargetType.AllEnemies);
            meteor.Execute(C(power: 30), L(bare, armoured)); // (int)(30 * 0.5) = 15 to each, whatever the defence
            Assert.Equal(85, bare.Hp);
            // 79 - 15 = 64: the armoured target's two earlier hits carry over.
            Assert.Equal(64, armoured.Hp);
            meteor.Execute(C(power: 1), L(bare));            // (int)(1 * 0.5) = 0, raised to 1
            Assert.Equal(84, bare.Hp);
        }

        [Fact]
        public void AreaAttacksSubtractEachTargetsDefenceWithAFloorOfOne()
        {
            // Each area kind is given the same three targets. Every character in the list Execute
            // receives is hit, and defence is subtracted per target.
            foreach (var area in new BaseAction[]
            {
                new AllEnemyAttackAction("f", "f", 150, 0),
                new AllAllyEnemyAttackAction("e", "e", 150, 0),
            })
            {
                var guarded = C(hp: 100, defence: 20);
                var fortress = C(hp: 100, defence: 50);
                var frail = C(hp: 10, defence: 0);
                area.Execute(C(power: 30), L(guarded, fortress, frail)); // (int)(30 * 1.5) = 45
                Assert.Equal(75, guarded.Hp);  // 45 - 20 = 25
                Assert.Equal(99, fortress.Hp); // 45 - 50 < 1, raised to 1
                Assert.False(frail.IsAlive);   // 45 on 10 HP
            }
        }

        [Fact]
        public void InstantDeathCurseAndReviveSetHpOutrightAndOnlyReviveRaisesTheFallen()
        {
            var user = C(hp: 80);
            var target = C(hp: 100, defence: 999);
            // At a chance of 0 the kill never lands, so HP stays at 100.
            new InstantDeathAction("d", "d", 0.0, 0).Execute(user, L(target));
            Assert.Equal(100, target.Hp);
            new InstantDeathAction("d", "d", 1.0, 0).Execute(user, L(target)); // defence plays no part
            Assert.Equal(0, target.Hp);

            var healthy = C(hp: 50);
            new SetAllHpToOneAction("c", "c", 0).Execute(user, L(healthy, target, user));
            Assert.Equal(1, healthy.Hp);
            Assert.Equal(0, target.Hp); // the fallen stay down
            Assert.Equal(1, user.Hp);   // the user is hit too

            // A revive at chance 0 fails, so the target stays down.
            new ReviveAction("r", "r", 40, 0.0, 0).Execute(user, L(target));
            Assert.False(target.IsAlive);
            new ReviveAction("r", "r", 0, 1.0, 0).Execute(user, L(target));   // max(1, 0) = 1
            Assert.Equal(1, target.Hp);
            // The target is knocked back to 0 HP because revive refuses the living, so the next
            // revive needs a fallen target again.
            target.TakeDamage(1);
            new ReviveAction("r", "r", 500, 1.0, 0).Execute(user, L(target)); // min(500, MaxHp 100)
            Assert.Equal(100, target.Hp);
            new ReviveAction("r", "r", 50, 1.0, 0).Execute(user, L(healthy)); // the living are refused
            Assert.Equal(1, healthy.Hp);
        }

        [Fact]
        public void HealIsCappedAtMaxHpRefusesTheFallenBeforeTheRollAndGroupHealSkipsThem()
        {
            var user = C();
            var hurt = C(hp: 10);
            hurt.TakeDamage(2);
            new HealAction("h", "h", 5, 1.0, 0).Execute(user, L(hurt)); // 8 + min(5, 10 - 8) = 10
            Assert.Equal(10, hurt.Hp);
            hurt.TakeDamage(5);
            new HealAction("h", "h", 5, 0.0, 0).Execute(user, L(hurt)); // failed roll
            Assert.Equal(5, hurt.Hp);

            var fallen = C(hp: 10);
            fallen.TakeDamage(10);
            // The reseed lets the draw after the refused heal be compared with the first draw of
            // System.Random seeded with 3.
            ReplayableRandom.Initialize(3);
            new HealAction("h", "h", 5, 1.0, 0).Execute(user, L(fallen));
            Assert.Equal(0, fallen.Hp);
            // Refused before the roll, so the next draw is still the seed's first.
            Assert.Equal(new Random(3).NextDouble(), ReplayableRandom.NextDouble());

            var a = C(hp: 100);
            a.TakeDamage(50);
            var b = C(hp: 100);
            b.TakeDamage(5);
            // The fallen character sits between two living ones, showing the group heal skips it
            // without stopping at it.
            new AllAllyHealAction("g", "g", 30, 1.0, 0).Execute(user, L(a, fallen, b));
            Assert.Equal(80, a.Hp);      // 50 + 30
            Assert.Equal(0, fallen.Hp);
            Assert.Equal(100, b.Hp);     // 95 + min(30, 5)
            new AllAllyHealAction("g", "g", 30, 0.0, 0).Execute(user, L(a));
            Assert.Equal(80, a.Hp);

            // The card shows the heal's own odds.
            Assert.Equal("80", new HealAction("h", "h", 5, 0.8, 0).GetSuccessRateText());
        }

        [Fact]
        public void MpIsSpentEvenOnAMissAndNothingHappensWithoutEnoughMpOrByTheFallen()
        {
            // Starting at 8 MP, the first cast leaves 3. That is too little for the second cast at
            // cost 5 and exactly enough for the third at cost 3.
            var user = C(power: 50, mp: 8);
            var target = C(hp: 100);
            new NormalAttackAction("a", "a", 100, 0.0, 5).ExecuteWithMpCost(user, L(target)); // 8 - 5 = 3, missed
            Assert.Equal(3, user.Mp);
            Assert.Equal(100, target.Hp);
            new NormalAttackAction("a", "a", 100, 1.0, 5).ExecuteWithMpCost(user, L(target)); // 3 < 5
            Assert.Equal(3, user.Mp);
            Assert.Equal(100, target.Hp);
            new NormalAttackAction("a", "a", 100, 1.0, 3).ExecuteWithMpCost(user, L(target)); // exactly enough: 50 damage
            Assert.Equal(0, user.Mp);
            Assert.Equal(50, target.Hp);

            // The user is knocked out and the next attack costs 0 MP, so its refusal comes from
            // the user being fallen, not from MP.
            user.TakeDamage(100);
            new NormalAttackAction("a", "a", 100, 1.0, 0).ExecuteWithMpCost(user, L(target));
            Assert.Equal(50, target.Hp);
        }

        [Fact]
        public void BuffsAndDebuffsStackKeepTheLongerDurationAndFloorEffectiveStats()
        {
            var user = C();
            var ally = C(power: 10, defence: 5);
            // The asserts pin the arguments: power +3, defence +2, lasting 5 turns, at chance 1.0.
            new BuffAction("b", "b", 3, 2, 5, 1.0, 0).Execute(user, L(ally));
            Assert.Equal(13, ally.EffectivePower);  // 10 + 3
            Assert.Equal(7, ally.EffectiveDefence); // 5 + 2
            new BuffAction("b", "b", 1, 0, 2, 1.0, 0).Execute(user, L(ally));
            Assert.Equal(14, ally.EffectivePower);  // amounts add
            Assert.Equal(5, ally.PowerBuffTurns);   // the longer of 5 and 2

            var foe = C(power: 2, defence: 1);
            // At chance 0 the debuff misses, and PowerBuff stays 0.
            new DebuffAction("w", "w", 3, 3, 2, 0.0, 0).Execute(user, L(foe));
            Assert.Equal(0, foe.PowerBuff);
            new DebuffAction("w", "w", 3, 3, 2, 1.0, 0).Execute(user, L(foe)); // positive values applied as -3
            Assert.Equal(-3, foe.PowerBuff);
            Assert.Equal(1, foe.EffectivePower);   // max(1, 2 - 3)
            Assert.Equal(0, foe.EffectiveDefence); // max(0, 1 - 3)

            var fallen = C();
            fallen.TakeDamage(100);
            // Even at chance 1.0 a fallen target gets no buff.
            new BuffAction("b", "b", 3, 2, 2, 1.0, 0).Execute(user, L(fallen));
            Assert.Equal(0, fallen.PowerBuff);
        }

        [Fact]
        public void EndTurnTicksOnlyTheEndingSidesBuffsAndClearsThemWhenTheyRunOut()
        {
            // mine and theirs follow whichever side IsTeamATurn says starts, so the test holds
            // either way.
            var gm = NewGame(L(C(power: 10)), L(C(power: 10)));
            bool aFirst = gm.IsTeamATurn;
            var mine = gm.GetCurrentTeam().Characters[0];
            var theirs = gm.GetOpposingTeam().Characters[0];
            mine.ApplyPowerBuff(5, 2);
            theirs.ApplyPowerBuff(5, 2);

            gm.EndTurn(); // the side to move ends: 2 -> 1; the other side keeps 2
            Assert.Equal(1, mine.PowerBuffTurns);
            Assert.Equal(2, theirs.PowerBuffTurns);
            Assert.Equal(!aFirst, gm.IsTeamATurn);
            Assert.Same(theirs, gm.GetCurrentTeam().Characters[0]);

            // Now the other side ends its turn: theirs drops 2 -> 1, and mine stays at 1.
            gm.EndTurn();
            Assert.Equal(1, mine.PowerBuffTurns);
            Assert.Equal(1, theirs.PowerBuffTurns);

            gm.EndTurn(); // 1 -> 0: the buff is gone
            Assert.Equal(0, mine.PowerBuff);
            Assert.Equal(10, mine.EffectivePower);
            Assert.Equal(5, theirs.PowerBuff);
            Assert.Equal(5, gm.CurrentTurn); // starts at 2, +1 per turn
        }

        [Fact]
        public async Task LevelUpRaisesMaximaAndCurrentValuesForEachEnemyTheActorKnocksDown()
        {
            // The hero has HP 20, MP 10, power 100 and defence 5. After the damage and the MP
            // spend it holds 7/20 HP and 6/10 MP, the starting point of the level-up trace below.
            var hero = new Character("h", "h", 20, 10, 100, 5);
            hero.TakeDamage(13);
            hero.ConsumeMp(4);
            var friend = C(hp: 10);
            var foe = C(hp: 10);
            var foe2 = C(hp: 10);
            var gm = NewGame(L(hero, friend), L(foe, foe2));
            var hit = new NormalAttackAction("a", "a", 100, 1.0);

            // 100 damage downs the 10-HP friend too, but a level comes only from knocking down the
            // opposing side.
            var r = await gm.ExecutePlayerActionAsync(hero, friend, hit); // own side: no level
            Assert.False(friend.IsAlive);
            Assert.Equal(1, hero.Level);

            r = await gm.ExecutePlayerActionAsync(hero, foe, hit);
            Assert.False(foe.IsAlive);
            // HP 7/20 -> 12/25, MP 6/10 -> 9/13, power +2, defence +1
            Assert.Equal((2, 12, 25, 9, 13, 102, 6), (hero.Level, hero.Hp, hero.MaxHp, hero.Mp, hero.MaxMp, hero.Power, hero.Defence));

            // A fallen foe cannot be attacked, and the result carries DeadTarget instead of
            // applying anything.
            r = await gm.ExecutePlayerActionAsync(hero, foe, hit);
            Assert.Equal(NoActionReason.DeadTarget, r.FailureReason);

            r = await gm.ExecutePlayerActionAsync(hero, foe, new ReviveAction("r", "r", 5, 1.0, 0)); // revive may target the fallen
            Assert.True(r.Success);
            Assert.Equal(5, foe.Hp);
            Assert.Equal(2, hero.Level);

            // MP cost 99 is beyond the hero's MP, so the attack is refused and the foe keeps 5 HP.
            r = await gm.ExecutePlayerActionAsync(hero, foe, new NormalAttackAction("b", "b", 100, 1.0, 99));
            Assert.Equal(NoActionReason.InsufficientMp, r.FailureReason);
            Assert.Equal(5, foe.Hp);

            // Power 102 at 100% downs both foes: one level each.
            await gm.ExecuteAllTargetsActionAsync(hero, L(foe, foe2), new AllEnemyAttackAction("f", "f", 100, 0));
            // Two foes knocked down in one area attack: level 2 + 2 = 4.
            Assert.Equal(4, hero.Level);

            // A foe already down gives no level again: headless and in the scene's coroutine alike.
            new ReviveAction("r", "r", 5, 1.0, 0).Execute(hero, L(foe2));
            await gm.ExecuteAllTargetsActionAsync(hero, L(foe, foe2), new AllEnemyAttackAction("f", "f", 100, 0));
            Assert.Equal(5, hero.Level);
            // foe2 is revived again, and the coroutine form is driven to its end by calling
            // MoveNext until it returns false. foe still gives nothing, so 5 + 1 = 6.
            new ReviveAction("r", "r", 5, 1.0, 0).Execute(hero, L(foe2));
            var frames = gm.ExecuteAllTargetsActionCoroutine(hero, L(foe, foe2), new AllEnemyAttackAction("f", "f", 100, 0));
            while (frames.MoveNext())
            {
            }
            Assert.Equal(6, hero.Level);

            // At 0 HP the hero is fallen, so calling LevelUp directly leaves the level at 6.
            hero.TakeDamage(1000);
            hero.LevelUp(); // the fallen do not level
            Assert.Equal(6, hero.Level);
        }

        [Fact]
        public void TheHandHoldsFourDistinctCardsAlwaysWithNormalAttackAndRepeatsForTheSameSeed()
        {
            var gm = NewGame(L(C()), L(C()));
            // Every hand must come from this pool of ids.
            var all = gm.GetAvailableActions().Select(a => a.Id).ToList();
            // For thirty seeds each hand has four distinct ids, holds normal_attack exactly once,
            // and comes back in the same order for the same seed.
            for (int seed = 0; seed < 30; seed++)
            {
                ReplayableRandom.Initialize(seed);
                var hand = gm.GetRandomAvailableActions(4).Select(a => a.Id).ToList();
                Assert.Equal(4, hand.Distinct().Count());
                Assert.Single(hand, "normal_attack");
                Assert.Subset(all.ToHashSet(), hand.ToHashSet());

                ReplayableRandom.Initialize(seed);
                Assert.Equal(hand, gm.GetRandomAvailableActions(4).Select(a => a.Id));
            }
        }

        [Fact]
        public void TheWinnerIsTheSideWithSomeoneStandingAndPlayerBWhenBothFall()
        {
            var a = C(hp: 10);
            var b1 = C(hp: 10);
            var b2 = C(hp: 10);
            var gm = NewGame(L(a), L(b1, b2));
            // b1 falls but b2 still stands, so there is no winner yet.
            b1.TakeDamage(10);
            Assert.False(gm.IsGameOver());
            Assert.Null(gm.GetWinningTeam());
            b2.TakeDamage(10);
            Assert.True(gm.IsGameOver());
            Assert.Same(gm.PlayerA, gm.GetWinningTeam());
            // With A down too, both sides have fallen and player B is returned as the winner.
            a.TakeDamage(10);
            Assert.Same(gm.PlayerB, gm.GetWinningTeam());

            var empty = NewGame(L(C()), new List<Character>()); // no characters counts as beaten
            Assert.True(empty.IsGameOver());
            Assert.Same(empty.PlayerA, empty.GetWinningTeam());
        }

        [Fact]
        public void EveryActionCardRowLoadsByColumnNameAndBecomesTheActionItsTypeNames()
        {
            // The language is set first because the cards loaded depend on
            // GameSettings.CurrentLanguage. The Japanese file is checked here and the English one
            // below.
            GameSettings.CurrentLanguage = Language.Japanese;
            var rows = Rows("ActionCards.csv");
            var cards = ActionCardCSVLoader.LoadActionCards();
            // Card order must match row order, since the Zip below pairs them by position.
            Assert.Equal(rows.Select(r => r["id"]), cards.Select(c => c.id));
            foreach (var (row, card) in rows.Zip(cards))
            {
                // Parses an int column of the current row. int.Parse throws on a blank or
                // non-numeric cell, which fails the test.
                int N(string column) => int.Parse(row[column]);
                Assert.Equal((row["name"], N("mpCost"), N("damagePercent"), N("healAmount"), N("buffPower"), N("buffDefence"), N("buffDuration")),
                    (card.name, card.mpCost, card.damagePercent, card.healAmount, card.buffPower, card.buffDefence, card.buffDuration));
                Assert.Equal((N("debuffPower"), N("debuffDefence"), N("debuffDuration"), double.Parse(row["accuracy"], CultureInfo.InvariantCulture), row["targetType"], row["iconPath"]),
                    (card.debuffPower, card.debuffDefence, card.debuffDuration, card.accuracy, card.targetType, card.iconPath));
                // GetActionCardData must return the very instance LoadActionCards gave, not an
                // equal copy.
                Assert.Same(card, ActionCardCSVLoader.GetActionCardData(card.id));

                var action = ActionCardCSVLoader.CreateActionFromData(card);
                Assert.NotNull(action);
                // The actionType column names the class: a row whose actionType is NormalAttack
                // must produce a NormalAttackAction.
                Assert.Equal(row["actionType"] + "Action", action.GetType().Name);
                Assert.Equal((card.id, card.mpCost), (action.Id, action.MpCost));
                if (card.targetType != "Single") // GameRunner picks the targets of area cards from TargetType
                {
                    Assert.Equal(card.targetType, action.TargetType.ToString());
                }
            }

            // finally puts Japanese back even when an English assert fails, so later tests start
            // from the default language.
            try
            {
                GameSettings.CurrentLanguage = Language.English;
                // English rows are keyed by id, so a card id missing from the English file throws
                // KeyNotFoundException.
                var english = Rows("ActionCards_EN.csv").ToDictionary(r => r["id"]);
                foreach (var card in ActionCardCSVLoader.LoadActionCards())
                {
                    Assert.Equal((english[card.id]["name"], english[card.id]["description"]), (card.name, card.description));
                }
            }
            finally
            {
                GameSettings.CurrentLanguage = Language.Japanese;
            }
        }

        [Fact]
        public void EveryCharacterRowLoadsWithItsStatsAndEnglishNames()
        {
            GameSettings.CurrentLanguage = Language.Japanese;
            var rows = Rows("Characters.csv");
            CharacterCSVLoader.LoadCharacters();
            // Null is passed for the prefabs. Each character must then start with HP and MP at
            // their maxima, which is why MaxHp and MaxMp each appear twice in the tuple below.
            var characters = CharacterCSVLoader.CreateCharactersWithPrefabs(null); // headless: no prefabs
            Assert.Equal(rows.Select(r => r["Id"]), characters.Select(c => c.Id));
            foreach (var (row, c) in rows.Zip(characters))
            {
                int N(string column) => int.Parse(row[column]);
                Assert.Equal((row["Name"], N("MaxHp"), N("MaxHp"), N("MaxMp"), N("MaxMp"), N("Power"), N("Defence")),
                    (c.Name, c.Hp, c.MaxHp, c.Mp, c.MaxMp, c.Power, c.Defence));
                Assert.Equal(row["PrefabName"], CharacterCSVLoader.GetCharacterData(c.Id).PrefabName);
            }

            try
            {
                GameSettings.CurrentLanguage = Language.English;
                var english = Rows("Characters_EN.csv").ToDictionary(r => r["Id"], r => r["Name"]);
                Assert.All(CharacterCSVLoader.LoadCharacters(), d => Assert.Equal(english[d.Id], d.Name));
            }
            finally
            {
                GameSettings.CurrentLanguage = Language.Japanese;
                // Reloading after switching back restores the Japanese character data for any test
                // that runs later.
                CharacterCSVLoader.LoadCharacters();
            }
        }

        [Fact]
        public void TheSeedComesFromTheBattleIdAndDrawsFailUntilSeeded()
        {
            ReplayableRandom.InitializeFromBattleId("ab"); // 97 * 31 + 98 = 3105
            Assert.Equal(new Random(3105).NextDouble(), ReplayableRandom.NextDouble());
            // A long id wraps around instead of overflowing.
            Assert.Null(Record.Exception(() => ReplayableRandom.InitializeFromBattleId("battle-2026-01-01-235959-7f3a9c")));

            // After Reset, a draw without a new seed throws InvalidOperationException instead of
            // using a default seed.
            ReplayableRandom.Reset();
            Assert.Throws<InvalidOperationException>(() => ReplayableRandom.NextDouble());
        }
    }
}
