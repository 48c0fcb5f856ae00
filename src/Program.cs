/*
 * Finds the running game process, locates a character data block in its memory with
 * PlayerDataScanner, and then runs a console menu that reads and writes armour and gender values
 * there. All methods share static state: the process, the base pointer, the selected slot and a
 * 0x18-byte cache of that slot's five armour values. CharacterSelection must run before any write
 * so that the cache and gender match the chosen slot. Each armour write first copies the save file
 * into the backups folder when the Steam profile folder holds it. Named sets round-trip through
 * ItemSets.json, which ManageSavedSets reloads on every pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using MHWTransmog.Memory;
using MHWTransmog.Scanner;
using Newtonsoft.Json;

namespace MHWTransmog
{
    static class Program
    {
        private const string VersionInfo = "v1.2.0";

        /// <summary>
        /// Set once the process is found and a scan has succeeded; this ends the search loop.
        /// </summary>
        private static bool _foundProcess;
        private static Process _process;
        /// <summary>
        /// Cached gender byte of the selected slot, read in CharacterSelection and refreshed after
        /// WriteGender; the title shows 1 as Female and any other value as Male.
        /// </summary>
        private static byte _characterGender;
        /// <summary>
        /// Cleared by the quit check or when no data pointer was accepted, which stops the main
        /// menu loop.
        /// </summary>
        private static bool _isRunning = true;
        private static bool _enableDebug;
        /// <summary>
        /// Zero-based slot index, 0 to 2, used to multiply CharDataLength in every address
        /// calculation.
        /// </summary>
        private static int _selectedCharacterSlot;

        /// <summary>
        /// Base of slot 0's armour values in the game process; it stays Zero until a scan match is
        /// accepted.
        /// </summary>
        private static IntPtr _charDataPointer = IntPtr.Zero;
        /// <summary>
        /// Byte distance between consecutive character slots: slot n starts at _charDataPointer + n
        /// * 0x139F00, so index 2 (the third slot) is 0x273E00 past the base.
        /// </summary>
        private const int CharDataLength = 0x139F00;

        /// <summary>
        /// Five 4-byte armour values at offsets 0, 4, 8, 12 and 16 read from the selected slot; the
        /// menu shows only the low byte of each, and 0xFF is shown as None.
        /// </summary>
        private static readonly byte[] CharDataBuffer = new byte[0x18];

        /// <summary>
        /// The sets and backups folders are placed beside the executable, not in the current
        /// working directory.
        /// </summary>
        private static readonly string StartupDirectory = Path.GetDirectoryName(
            Assembly.GetExecutingAssembly().Location);

        private static readonly string SetDirectory = Path.Combine(StartupDirectory, "sets");
        private static readonly string BackupDirectory = Path.Combine(StartupDirectory, "backups");
        private static readonly string ItemSetFilePath = Path.Combine(SetDirectory, "ItemSets.json");

        private static ItemSets _itemSets = new ItemSets();

        /// <summary>
        /// A 4-byte value read at this offset inside steam_api64.dll is used as the user id that
        /// names the profile folder for save backups.
        /// </summary>
        private const int SteamIdOffset = 0x3A018;
        private static int _steamId;
        private static string _steamGameDirectory;

        public static void Main(string[] args)
        {
            Console.Title = $"MHW Transmog ({VersionInfo})";

            // Both folders are created up front so that the later File.Copy and File.WriteAllText
            // calls have a target.
            if (!Directory.Exists(SetDirectory)) Directory.CreateDirectory(SetDirectory);
            if (!Directory.Exists(BackupDirectory)) Directory.CreateDirectory(BackupDirectory);
            // An existing file replaces the empty default; without one the set list starts empty.
            if (File.Exists(ItemSetFilePath)) _itemSets = JsonConvert.DeserializeObject<ItemSets>(File.ReadAllText(ItemSetFilePath));

            // Only the first argument is checked, and only the exact text -debug turns on debug
            // output and the multi-pointer scan.
            if (args.Length != 0)
            {
                if (args[0] == "-debug")
                {
                    _enableDebug = true;
                    Console.Title += ": Debug Mode";
                }
            }

            // Polls every 20 ms until the process appears; a failed scan loops back here and
            // searches the process again.
            while (!_foundProcess)
            {
                if (Imports.OpenProcess("MonsterHunterWorld", out var process))
                {
                    _process = process;

                    // If steam_api64.dll is not loaded or the read fails, _steamId stays 0 and
                    // armour writes skip the save backup.
                    foreach (ProcessModule m in process.Modules)
                    {
                        if (!m.ModuleName.Equals("steam_api64.dll")) continue;
                        var buffer = new byte[4];
                        if (!Imports.ReadProcessMemory(process.Handle, m.BaseAddress + SteamIdOffset, buffer, 4, out _))
                        {
                            Console.WriteLine("Failed to retrieve steam data.");
                        }
                        else
                        {
                            _steamId = BitConverter.ToInt32(buffer, 0);
                            Console.WriteLine($"Steam UserData Id: {_steamId}");
                        }
                    }

                    Console.WriteLine("Please wait while we retrieve your data...");

                    // Debug mode collects every signature match and prints them all; the normal
                    // path takes only the first match whose address ends in 0x6A8.
                    if (_enableDebug)
                    {
                        if (!PlayerDataScanner.FindAddress(process, out List<IntPtr> ptrs))
                        {
                            Console.WriteLine("Error retrieving player data!\r\nPress enter to try again.");

                            // After Enter the loop restarts and repeats the whole scan.
                            Console.ReadLine();
                            continue;
                        }
                        Console.WriteLine("Send this list to the developer.");
                        foreach (var ptr in ptrs)
                        {
                            Console.WriteLine("0x" + ptr.ToString("X"));

                            // A match ending in 0x6A8 always becomes the pointer; any other match
                            // is used only while no pointer is set, so the first match serves as a
                            // fallback that a later 0x6A8 match overwrites.
                            if ((ptr.ToInt64() & 0xfff) != 0x6a8 && _charDataPointer != IntPtr.Zero) continue;
                            // The stored base sits 0x1C bytes before the matched address; every
                            // slot offset is added to it.
                            _charDataPointer = ptr - 0x1C;
                        }
                        Console.WriteLine("Press Enter to continue.");
                        Console.ReadLine();
                    }
                    else
                    {
                        // A failed scan loops back without a message and repeats the search.
                        if (!PlayerDataScanner.FindAddress(process, out IntPtr ptr))
                        {
                            continue;
                        }
                        _charDataPointer = ptr - 0x1C;
                    }
                    _foundProcess = true;
                    // With a non-zero pointer, continue returns to the loop test, which now exits
                    // because _foundProcess is set; a zero pointer stops the menu loop instead.
                    if (_charDataPointer != IntPtr.Zero) continue;
                    Console.WriteLine("Please report this. It should never happen.");
                    _isRunning = false;
                }
                else
                {
                    Console.WriteLine("Open MonsterHunterWorld.");
                    Thread.Sleep(20);
                }
            }

            Console.Clear(); //clear output

            if (_enableDebug)
            {
                Console.WriteLine("Process Stauts: " + (_foundProcess ? "Found" : "Not Found") + "\r\n" +
                                  "Data assumed to be located at: 0x" + _charDataPointer.ToString("X"));
            }

            // The Steam install path comes from the current user's registry; without it Main
            // returns before any menu is shown.
            var steamPath = (string) Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", "");
            if (string.IsNullOrEmpty(steamPath)) return;

            // The profile folder is built only when a user id was read, as
            // SteamPath/userdata/<id>/582010; otherwise armour writes skip the backup.
            if (_steamId != 0)
            {
                _steamGameDirectory = Path.Combine(steamPath, "userdata", _steamId.ToString(), "582010");
                if (_enableDebug) Console.WriteLine("Steam Game Data Directory: " + _steamGameDirectory);
            }

            // Loads the chosen slot's armour cache and gender before the menu is drawn for the
            // first time.
            CharacterSelection();

            Console.Clear();

            while (_isRunning)
            {
                // The slot is shown 1-based, so index 0 appears as Character Slot: 1.
                Console.Title =
                    $"MHW Transmog ({VersionInfo}) - Character Slot: {_selectedCharacterSlot + 1} ({(_characterGender == 1 ? "Female" : "Male")})";
                // Each label reads the low byte of one 4-byte cache value; 0xFF, which every value
                // of 255 or more is written as, shows as None.
                Console.Write(
                    "Current Character Data:\r\n" +
                    "1. Head\t\t[" + (CharDataBuffer[0] == 0xFF ? "None" : CharDataBuffer[0].ToString()) + "]\r\n" +
                    "2. Body\t\t[" + (CharDataBuffer[4] == 0xFF ? "None" : CharDataBuffer[4].ToString()) + "]\r\n" +
                    "3. Arms\t\t[" + (CharDataBuffer[8] == 0xFF ? "None" : CharDataBuffer[8].ToString()) + "]\r\n" +
                    "4. Waist\t[" + (CharDataBuffer[12] == 0xFF ? "None" : CharDataBuffer[12].ToString()) + "]\r\n" +
                    "5. Legs\t\t[" + (CharDataBuffer[16] == 0xFF ? "None" : CharDataBuffer[16].ToString()) + "]\r\n" +
                    "Please enter the slot you wish to edit:\r\n" +
                    "\t[0] Gender [1] Head [2] Body [3] Arms [4] Waist [5] Legs [6] All [7] Save Set [8] Manage Saved Sets [9] Select different character slot\r\n");

                var str = Console.ReadLine();
                var quit = str != null && (str.ToLowerInvariant().Equals("q") || str.ToLowerInvariant().Equals("quit"));

                if (int.TryParse(str, out int num))
                {
                    uint cachedVal = 0;
                    // Options below 7 need a value that must parse as uint, and a bad value
                    // returns from Main, ending the program; negative options also pass this test,
                    // ask for a value and then reach the default case.
                    if (num < 7)
                    {
                        // WriteGender turns any value above 1 into 0.
                        if (num == 0) Console.WriteLine("\r\n0. Male\r\n1. Female");
                        Console.WriteLine("\r\nEnter the desired value.");

                        var val = Console.ReadLine();
                        if (!uint.TryParse(val, out cachedVal))
                        {
                            Console.WriteLine("There was an error with setting the desired value.");
                            return;
                        }
                    }

                    // Options 1 to 5 pass indexes 0 to 4, which WriteLayeredArmor multiplies by 4
                    // to get the byte offset; option 6 passes 5, which writes all five values.
                    switch (num)
                    {
                        case 0: WriteGender(cachedVal);
                            break;

                        case 1: WriteLayeredArmor(0, cachedVal);
                            break;

                        case 2: WriteLayeredArmor(1, cachedVal);
                            break;

                        case 3: WriteLayeredArmor(2, cachedVal);
                            break;

                        case 4: WriteLayeredArmor(3, cachedVal);
                            break;

                        case 5: WriteLayeredArmor(4, cachedVal);
                            break;

                        case 6: WriteLayeredArmor(5, cachedVal);
                            break;

                        case 7: SaveCurrentSet();
                            break;

                        case 8: ManageSavedSets();
                            break;

                        case 9: CharacterSelection();
                            break;

                        default:
                            Console.WriteLine("Unsupported Option...");
                            Thread.Sleep(1000);
                            break;
                    }
                }
                else if (!quit)
                {
                    Console.WriteLine("Input value MUST be a number.");
                    Thread.Sleep(2000);
                    Console.Clear();
                    continue;
                }

                if (quit)
                    _isRunning = false;

                // Each result stays on screen for two seconds before the menu is redrawn.
                Thread.Sleep(2000);
                Console.Clear();
            }

            // Waits for Enter before the program exits.
            Console.ReadLine();
        }

        /// <summary>
        /// Asks for a slot until a number is entered, clamps it to 1..3 (0 becomes 1, 7 becomes 3),
        /// stores the zero-based index, then reads that slot's armour block and gender byte. Only
        /// input that is not a number repeats the prompt.
        /// </summary>
        private static void CharacterSelection()
        {
            while (true)
            {
                Console.WriteLine("Please enter the character slot you wish to use:\r\n" +
                                  "\t[1] [2] [3]");

                var str = Console.ReadLine();

                if (int.TryParse(str, out int num))
                {
                    if (num < 1) num = 1;
                    if (num > 3) num = 3;
                    _selectedCharacterSlot = num - 1;

                    // Refreshes the 0x18-byte armour cache from the new slot's base address.
                    Imports.ReadProcessMemory(_process.Handle,
                        _charDataPointer + CharDataLength * _selectedCharacterSlot, CharDataBuffer,
                        CharDataBuffer.Length,
                        out var _);

                    var buffer = new byte[1];
                    // The gender byte lies 0x604DC bytes before the slot's armour base, the same
                    // address WriteGender writes to.
                    Imports.ReadProcessMemory(_process.Handle,
                        _charDataPointer + CharDataLength * _selectedCharacterSlot - 0x604DC, buffer, 1, out var _);
                    _characterGender = buffer[0];
                }
                else
                {
                    Console.WriteLine("Invalid slot selected. Please try again");
                    Thread.Sleep(2000);
                    Console.Clear();
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Writes one gender byte to the selected slot and reads it back, so the cached value and
        /// title match memory. Values above 1 become 0, so entering 5 sets Male.
        /// </summary>
        private static void WriteGender(uint gender)
        {
            if(gender > 1)
                gender = 0;

            Imports.WriteProcessMemory(_process.Handle,
                _charDataPointer + CharDataLength * _selectedCharacterSlot - 0x604DC,
                new[] { (byte)gender }, 1, out _);

            var val = new byte[1];
            Imports.ReadProcessMemory(_process.Handle,
                _charDataPointer + CharDataLength * _selectedCharacterSlot - 0x604DC, val, 1, out _);
            _characterGender = val[0];

            Console.WriteLine("Successfully changed gender.");
        }

        /// <summary>
        /// Backs up the save file when the profile folder holds it, then writes one 4-byte armour
        /// value at byte offset slot * 4 of the selected slot, or all five when slot is 5 or more.
        /// It re-reads the cache afterwards so the menu shows what is now in memory.
        /// </summary>
        private static void WriteLayeredArmor(int slot, uint armorChoice)
        {
            // SAVEDATA1000 under the profile's remote folder is copied as a single file.
            var saveDataFilePath = string.IsNullOrEmpty(_steamGameDirectory)
                ? null : Path.Combine(_steamGameDirectory, "remote", "SAVEDATA1000");
            if (string.IsNullOrEmpty(_steamGameDirectory) || _steamId == 0 || !File.Exists(saveDataFilePath))
            {
                Console.WriteLine("Unable to find profile data. Save backups will not be created automatically");
            }
            else
            {
                //save backup
                var backupFilePath =
                    Path.Combine(BackupDirectory, $"backup-{DateTime.UtcNow.Ticks}");
                // Calls within one tick share a name and overwrite that copy of the unchanged save
                // file, so LoadSet's five calls make one to five backups.
                File.Copy(saveDataFilePath, backupFilePath, true);
                if (_enableDebug) Console.WriteLine("File Backed backed up from: " + saveDataFilePath + " to " + backupFilePath);
            }

            // Any value of 255 or more becomes uint.MaxValue, written as four 0xFF bytes; 254 is
            // written unchanged.
            if (armorChoice >= byte.MaxValue) armorChoice = uint.MaxValue;

            //Write changes
            if (slot >= 5)
            {
                // Writes the same value at offsets 0, 4, 8, 12 and 16 of the slot.
                for (int i = 0; i < 5; i++)
                {
                    Imports.WriteProcessMemory(_process.Handle, _charDataPointer + (i * 4) + CharDataLength * _selectedCharacterSlot,
                        BitConverter.GetBytes(armorChoice),
                        4, out _);
                }
            }
            else
            {
                Imports.WriteProcessMemory(_process.Handle, _charDataPointer + (slot * 4) + CharDataLength * _selectedCharacterSlot,
                    BitConverter.GetBytes(armorChoice),
                    4, out _);
            }

            //Update Buffer
            Imports.ReadProcessMemory(_process.Handle,
                _charDataPointer + CharDataLength * _selectedCharacterSlot, CharDataBuffer, CharDataBuffer.Length,
                out _);

            Console.WriteLine("Successfully set armor. Check your Guild Card or enter a new zone to see the changes.");
        }

        /// <summary>
        /// Loops the set menu until q or quit, reloading ItemSets.json on every pass so the list
        /// matches the file after each change. Options 2 to 4 are accepted even when they are not
        /// shown; on an empty list they return at once.
        /// </summary>
        private static void ManageSavedSets()
        {
            while (true)
            {
                Console.Clear();
                //reload file
                if (File.Exists(ItemSetFilePath)) 
                    _itemSets = JsonConvert.DeserializeObject<ItemSets>(File.ReadAllText(ItemSetFilePath));

                if (_itemSets.Sets.Count == 0)
                    Console.WriteLine("No available sets.");
                else
                {
                    Console.WriteLine("Available Sets:\r\n");
                    for (var i = 0; i < _itemSets.Sets.Count; i++)
                    {
                        Console.WriteLine($"{i + 1}. {_itemSets.Sets[i].SetName}");
                    }
                }

                Console.WriteLine(
                    "Please select the option you would like to use, or type \"q\" or \"quit\" to return to the main menu:");
                Console.WriteLine(_itemSets.Sets.Count == 0 ? "\t[1] Create New Item Set" : "\t[1] Create New Item Set" +
                                  " [2] Delete Item Set" +
                                  " [3] Rename Item Set" +
                                  " [4] Select Item Set");
                // Null input becomes empty and then fails the number parse; lowercasing lets Q and
                // QUIT return too.
                var str = (Console.ReadLine() ?? string.Empty).ToLower();
                if (str.Equals("q") || str.Equals("quit")) return;

                if (int.TryParse(str, out int num))
                {
                    switch (num)
                    {
                        case 1:
                            SaveCurrentSet();
                            break;

                        case 2:
                            DeleteItemSet();
                            break;

                        case 3:
                            RenameItemSet();
                            break;

                        case 4:
                            LoadSet();
                            break;

                        default:
                            Console.WriteLine("Unsupported Option...");
                            Thread.Sleep(1000);
                            break;
                    }
                }
                else
                {
                    Console.WriteLine("Input value MUST be a number.");
                    Thread.Sleep(2000);
                    Console.Clear();
                }
            }
        }

        /// <summary>
        /// Stores the cached armour values under a new name and rewrites the whole JSON file. A
        /// name already in the list (compared case-sensitively) prompts again through a recursive
        /// call. FacialData is not set, so it is serialised as null.
        /// </summary>
        private static void SaveCurrentSet()
        {
            Console.Write("Please enter your desired name for this item set: ");
            var name = Console.ReadLine();
            foreach (var itemSet in _itemSets.Sets)
            {
                if (!itemSet.SetName.Equals(name)) continue;
                Console.WriteLine("An item set with this name already exists.");
                SaveCurrentSet();
                return;
            }

            // Each field takes 4 bytes from the cache at 0, 4, 8, 12 and 16, and LoadSet writes
            // them back to indexes 0 to 4 in the same order, so a saved set round-trips.
            _itemSets.Sets.Add(new ItemSet
            {
                Head = BitConverter.ToUInt32(CharDataBuffer, 0),
                Arms = BitConverter.ToUInt32(CharDataBuffer, 4),
                Body = BitConverter.ToUInt32(CharDataBuffer, 8),
                Waist = BitConverter.ToUInt32(CharDataBuffer, 12),
                Legs = BitConverter.ToUInt32(CharDataBuffer, 16),
                SetName = name
            });
            File.WriteAllText(ItemSetFilePath, JsonConvert.SerializeObject(_itemSets));
            Console.WriteLine("Saved.");
        }

        /// <summary>
        /// Asks for a 1-based set number, removes that entry and rewrites the file; a number out of
        /// range or non-numeric input repeats the prompt, and an empty list returns at once. With
        /// three sets, 3 removes the last one and 4 is rejected.
        /// </summary>
        private static void DeleteItemSet()
        {
            while (true)
            {
                if (_itemSets.Sets.Count == 0)
                {
                    Console.WriteLine("You have no saved Item Sets...");
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine(
                    "Type the number of the set you wish to use, or type \"q\" or \"quit\" to return to the set management menu:");
                
                var str = (Console.ReadLine() ?? string.Empty).ToLower();
                if (str.Equals("q") || str.Equals("quit")) return;

                if (int.TryParse(str, out int num))
                {
                    if (num < 1 || num > _itemSets.Sets.Count)
                    {
                        Console.WriteLine("Invalid Item Set. Please Try Again");
                        Thread.Sleep(2000);
                        Console.Clear();
                        continue;
                    }
                    // num-1 turns the 1-based choice into the list index.
                    _itemSets.Sets.Remove(_itemSets.Sets[num-1]);
                    File.WriteAllText(ItemSetFilePath, JsonConvert.SerializeObject(_itemSets));
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine("Invalid Item Set. Please Try Again");
                Thread.Sleep(2000);
                Console.Clear();
            }
        }

        /// <summary>
        /// Follows the same selection rules as DeleteItemSet, then stores the new name as entered
        /// and rewrites the whole file.
        /// </summary>
        private static void RenameItemSet()
        {
            while (true)
            {
                if (_itemSets.Sets.Count == 0)
                {
                    Console.WriteLine("You have no saved Item Sets...");
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine(
                    "Type the number of the set you wish to use, or type \"q\" or \"quit\" to return to the set management menu:");

                var str = (Console.ReadLine() ?? string.Empty).ToLower();
                if (str.Equals("q") || str.Equals("quit")) return;

                if (int.TryParse(str, out int num))
                {
                    if (num < 1 || num > _itemSets.Sets.Count)
                    {
                        Console.WriteLine("Invalid Item Set. Please Try Again");
                        Thread.Sleep(2000);
                        Console.Clear();
                        continue;
                    }

                    Console.WriteLine("Please enter your desired name for this item set: ");
                    var name = Console.ReadLine();

                    _itemSets.Sets[num-1].SetName = name;
                    File.WriteAllText(ItemSetFilePath, JsonConvert.SerializeObject(_itemSets));
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine("Invalid Item Set. Please Try Again");
                Thread.Sleep(2000);
                Console.Clear();
            }
        }

        /// <summary>
        /// Applies the chosen set through five WriteLayeredArmor calls, so each value is clamped at
        /// 255 and each call backs up the save file before writing.
        /// </summary>
        private static void LoadSet()
        {
            while (true)
            {
                if (_itemSets.Sets.Count == 0)
                {
                    Console.WriteLine("You have no saved Item Sets...");
                    Thread.Sleep(2000);
                    return;
                }

                Console.WriteLine(
                    "Type the number of the set you wish to use, or type \"q\" or \"quit\" to return to the set management menu:");

                var str = (Console.ReadLine() ?? string.Empty).ToLower();
                if (str.Equals("q") || str.Equals("quit")) return;

                if (int.TryParse(str, out int num))
                {
                    if (num < 1 || num > _itemSets.Sets.Count)
                    {
                        Console.WriteLine("Invalid Item Set. Please Try Again");
                        Thread.Sleep(2000);
                        Console.Clear();
                        continue;
                    }

                    WriteLayeredArmor(0, _itemSets.Sets[num - 1].Head);
                    WriteLayeredArmor(1, _itemSets.Sets[num - 1].Arms);
                    WriteLayeredArmor(2, _itemSets.Sets[num - 1].Body);
                    WriteLayeredArmor(3, _itemSets.Sets[num - 1].Waist);
                    WriteLayeredArmor(4, _itemSets.Sets[num - 1].Legs);

                    Console.WriteLine("Item Set applied successfully.");
                    Thread.Sleep(2000);
                    return;
                }
                Console.WriteLine("Invalid Item Set. Please Try Again");
                Thread.Sleep(2000);
                Console.Clear();
            }
        }
    }
}
