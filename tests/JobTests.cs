/*
 * One test a job of the program's menus, then the error paths that the jobs rest on, each typed
 * into the program as a user would.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Transmog.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Slot 2 as the menu prints it: the game line "slot 2: 10 11 4294967295 13 14" shows its
        /// Arms value 4294967295 as None, and Waist has one tab where the other pieces have two.
        /// </summary>
        private const string Slot2 = "1. Head\t\t[10]\n2. Body\t\t[11]\n3. Arms\t\t[None]\n4. Waist\t[13]\n5. Legs\t\t[14]\n";

        [Fact]
        public void StartShowsTheChosenSlot()
        {
            var run = new Run("2\nq\n");
            Assert.Contains("Steam UserData Id: 4242", run.Output);
            Assert.Contains("Current Character Data:\n" + Slot2, run.Output);
        }

        [Fact]
        public void DebugStartListsEveryMatchAndTakesThe6A8One()
        {
            var run = new Run("\n1\nq\n", "-debug");
            // Keeps only the lines that are nothing but a hex address, so other hex text in the
            // output is not counted.
            var matches = Regex.Matches(run.Output, "^0x([0-9A-F]+)$", RegexOptions.Multiline)
                .Select(m => System.Convert.ToInt64(m.Groups[1].Value, 16)).ToList();
            Assert.Equal(3, matches.Count);
            Assert.DoesNotContain("No possible values found.", run.Output);
            // Single also fails if none or more than one of the three addresses ends in 0x6a8.
            var match = matches.Single(p => (p & 0xfff) == 0x6a8);
            // The printed data address lies 0x1C below the chosen match, so a match of 0x1236A8
            // would be reported as 0x12368C.
            Assert.Contains($"Data assumed to be located at: 0x{match - 0x1C:X}\n", run.Output);
            Assert.Contains("Steam Game Data Directory: " + Path.Combine(Run.Stubs, "bin/steam/userdata/4242/582010") + "\n", run.Output);
            Assert.Contains("1. Head\t\t[1]\n", run.Output);
        }

        [Fact]
        public void SelectSlotClampsAndAsksAgain()
        {
            var run = new Run("0\n9\n7\n9\nx\n2\nq\n");
            // Distinct keeps first-seen order, so the result traces the script: 0 shows slot 1's
            // head, 7 shows slot 3's, and after x is refused, 2 shows slot 2's.
            var heads = Regex.Matches(run.Output, @"1\. Head\t\t\[(\d+)\]").Select(m => m.Groups[1].Value).Distinct();
            Assert.Equal(new[] { "1", "20", "10" }, heads);
            Assert.Contains("Invalid slot selected. Please try again", run.Output);
        }

        [Fact]
        public void SetOnePieceWritesItsOffsetAndBacksUp()
        {
            var run = new Run("1\n1\n7\n5\n255\nq\n");
            // Entering 255 for Legs reaches the game as 4294967295, which the menu then shows as
            // None.
            Assert.Contains("slot 1: 7 2 3 4 4294967295 gender 0\n", run.Game);
            Assert.Contains("1. Head\t\t[7]\n2. Body\t\t[2]\n3. Arms\t\t[3]\n4. Waist\t[4]\n5. Legs\t\t[None]\n", run.Output);
            Assert.Equal(2, run.Backups.Length);
            Assert.All(run.Backups, b => Assert.Equal("save data stand-in\n", File.ReadAllText(b)));
        }

        [Fact]
        public void SetAllWritesFivePieces()
        {
            var run = new Run("3\n6\n9\nq\n");
            Assert.Contains("slot 3: 9 9 9 9 9 gender 0\n", run.Game);
            Assert.Contains("slot 2: 10 11 4294967295 13 14 gender 1\n", run.Game);
            // Writing all five pieces at once makes a single backup.
            Assert.Single(run.Backups);
        }

        [Fact]
        public void SetGenderTurnsFiveIntoMale()
        {
            var run = new Run("2\n0\n5\nq\n");
            Assert.Contains("Successfully changed gender.", run.Output);
            // EndsWith checks that slot 2's gender changed from 1 to 0 and that slot 3 was left
            // alone.
            Assert.EndsWith("slot 2: 10 11 4294967295 13 14 gender 0\nslot 3: 20 21 22 23 24 gender 0\n", run.Game);
        }

        [Fact]
        public void SaveSetAsksAgainForAUsedName()
        {
            var run = new Run("3\n7\nA\n7\nA\nB\nq\n");
            Assert.Contains("An item set with this name already exists.", run.Output);
            // Slot 3's values are read into both sets. Because B comes only after A is refused,
            // the file holds exactly two entries, in the order they were saved.
            Assert.Equal("{\"ItemSets\":[" +
                "{\"SetName\":\"A\",\"Head\":20,\"Arms\":21,\"Body\":22,\"Waist\":23,\"Legs\":24,\"FacialData\":null}," +
                "{\"SetName\":\"B\",\"Head\":20,\"Arms\":21,\"Body\":22,\"Waist\":23,\"Legs\":24,\"FacialData\":null}]}", run.Sets);
        }

        [Fact]
        public void SetMenuRenamesAppliesAndDeletes()
        {
            var sets = "{\"ItemSets\":[{\"SetName\":\"Old\",\"Head\":30,\"Arms\":31,\"Body\":32,\"Waist\":33,\"Legs\":34}]}";
            var run = new Run("1\n8\n3\n5\n1\nNew\n4\n1\n2\n1\nq\nq\n", sets: sets);
            Assert.Contains("Available Sets:\n\n1. Old\n", run.Output);
            Assert.Contains("Invalid Item Set. Please Try Again", run.Output);
            Assert.Contains("Available Sets:\n\n1. New\n", run.Output);
            Assert.Contains("Item Set applied successfully.", run.Output);
            Assert.Contains("slot 1: 30 31 32 33 34 gender 0\n", run.Game);
            // Applying the set leaves five backups, where setting all pieces to one value leaves
            // one.
            Assert.Equal(5, run.Backups.Length);
            Assert.Contains("No available sets.", run.Output);
            Assert.Equal("{\"ItemSets\":[]}", run.Sets);
            Assert.Contains("1. Head\t\t[30]\n2. Body\t\t[31]\n3. Arms\t\t[32]\n4. Waist\t[33]\n5. Legs\t\t[34]\n", run.Output);
        }

        [Fact]
        public void QuitEndsTheMenu()
        {
            var run = new Run("1\nx\nQUIT\n");
            Assert.True(run.Exited);
            // The non-number is reported once, and the menu is printed again before QUIT ends the
            // run.
            Assert.Single(Regex.Matches(run.Output, "Input value MUST be a number."));
            Assert.Equal(2, Regex.Matches(run.Output, "Current Character Data:").Count);
        }

        [Fact]
        public void ValueThatIsNotANumberEndsTheProgram()
        {
            var run = new Run("1\n1\nseven\n");
            Assert.True(run.Exited);
            Assert.EndsWith("There was an error with setting the desired value.\n", run.Output);
            // The game's last lines still hold every slot's starting values, so nothing was
            // written before the program stopped.
            Assert.EndsWith("slot 1: 1 2 3 4 5 gender 0\nslot 2: 10 11 4294967295 13 14 gender 1\nslot 3: 20 21 22 23 24 gender 0\n", run.Game);
        }

        [Fact]
        public void WithoutSteamModuleOrSaveFileWritesGoOnWithoutBackup()
        {
            var run = new Run("1\n1\n7\nq\n", steamId: null);
            Assert.DoesNotContain("Steam UserData Id", run.Output);
            Assert.Contains("Unable to find profile data. Save backups will not be created automatically", run.Output);
            Assert.Contains("slot 1: 7 2 3 4 5 gender 0\n", run.Game);
            Assert.Empty(run.Backups);

            // A second run in the same test replaces the first one's folder.
            run = new Run("1\n1\n7\nq\n", save: false);
            Assert.True(run.Exited);
            Assert.Contains("Unable to find profile data. Save backups will not be created automatically", run.Output);
            Assert.Contains("slot 1: 7 2 3 4 5 gender 0\n", run.Game);
            Assert.Empty(run.Backups);
        }

        [Fact]
        public void WithoutSteamPathMainEndsBeforeTheMenu()
        {
            var run = new Run("1\nq\n", steamPath: false);
            Assert.True(run.Exited);
            Assert.Contains("Steam UserData Id: 4242", run.Output);
            // The Steam id is printed, but the program stops before it asks for a slot.
            Assert.DoesNotContain("Please enter the character slot", run.Output);
        }
    }
}
