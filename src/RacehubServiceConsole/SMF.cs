/*
 * Publishes the names of running processes to a named shared memory block and judges whether
 * RaceHub is alive. SMF scans the processes and flags any whose name contains RaceHub, apart from
 * the service itself. It then passes the names to the nested SMF_RunningProcs, which maps the
 * block, writes the header once per opening and rewrites the count and name table on each Refresh.
 * The service state byte is set odd before a table write and even after it, so a reader can tell
 * when the table is being changed. RaceHub counts as running while its process is seen or while
 * its state byte changed within the last fifteen seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace RacehubServiceConsole {
    /**
	 * This class handles the communication with RaceHub via shared memory.
	 * Here's the layout of the shared memory file:
	 * 
	 * //Header:
	 * //Byte	Length	Contents
	 * //00-03	4		bytes Major, Minor, Build, Revision of the current version
	 * //04-07	4		bytes Major, Minor, Build, Revision of the backwards compatible version
	 * //08-11	4		int32 MaxNameLength
	 * //12-15	4		int32 MaxTaskLength
	 * //16		1		RaceHub State byte, changed by RaceHub
	 * //17		1		Service State byte. Odd = busy, even = not busy
	 * //18-21	4		int32 Count of Running tasks
	 * //22-			names of the running tasks, Unicode, MaxNameLength bytes each
	 */
    public class SMF {
        readonly SMF_RunningProcs smf;
        readonly List<string> procNames = new List<string>();
        /// <summary>
        /// Stays false until the header has been written. While it is false, isRaceHubRunning
        /// reports false and Refresh does nothing, which ends the loop in Main.
        /// </summary>
        bool isInitialized = false;

        public bool FoundRaceHubProc { get; private set; } = false;

        public SMF() {
            this.smf = new SMF_RunningProcs();
            this.Initialize();
            this.Refresh();
        }

        /// <summary>
        /// The result reflects the last Refresh; this method does not rescan processes itself.
        /// </summary>
        public bool isRaceHubRunning() {
            if (!this.isInitialized) return false;
            return (this.FoundRaceHubProc || this.smf.isRaceHubWriting());
        }

        /// <summary>
        /// The flag is cleared first so that isRaceHubRunning returns false afterwards. A later
        /// Refresh would map the block and write the header again.
        /// </summary>
        public void Close() {
            this.isInitialized = false;
            this.smf.Close();
        }

        bool Initialize() {
            if (this.isInitialized) return isInitialized;
            this.isInitialized = smf.isInitialized();
            return this.isInitialized;
        }

        /// <summary>
        /// Does nothing until the shared memory is mapped and its header written; each call retries
        /// that setup.
        /// </summary>
        public void Refresh() {
            if (!this.Initialize()) return;

            this.GetProcessList();

            smf.WriteData(this.procNames);
        }

        void GetProcessList() {
            this.procNames.Clear();
            bool found = false;
            // Names are kept in enumeration order, and WriteData keeps only the first 1024 of
            // them.
            foreach (var process in Process.GetProcesses()) {
                try {
                    if (process?.ProcessName == null) continue;
                    // The service's own name contains RaceHub, so it is excluded. Only the first
                    // match is needed to set the flag.
                    if (!found && process.ProcessName.Contains("RaceHub") && process.ProcessName != "RaceHub_Service") {
                        found = true;
                    }
                    this.procNames.Add(process.ProcessName);
                    process.Dispose();
                }
                catch {
                    process?.Dispose();
                }
            }
            // Set only after the full scan, so the flag reflects this pass alone.
            this.FoundRaceHubProc = found;
        }

        class SMF_RunningProcs {
            readonly Version currentVersion = new Version(1, 0, 0, 1);
            readonly Version backwardsCompatibleVersion = new Version(1, 0, 0, 1);

            /// <summary>
            /// Each name slot is 64 bytes, which holds 32 UTF-16 characters; 1024 is the most slots
            /// written.
            /// </summary>
            const int maxNameLength = 64;
            const int maxTaskLength = 1024;
            bool isOpen = false;
            bool isWrittenHeader = false;
            byte state = 0;
            byte raceHubState = 0;
            /// <summary>
            /// Byte offsets into the header, matching the layout described above. The task count
            /// follows the service state byte at offset 18.
            /// </summary>
            int offsetState = 17;
            int offsetRaceHubState = 16;
            int headerSize = 22;
            long smSize = 0;
            MemoryMappedFile mmf = null;
            MemoryMappedViewAccessor accessor = null;
            MemoryMappedViewStream ViewStr = null;
            string smName = @"Local\RaceHub_SMF_RunningProcs";
            /// <summary>
            /// Set at construction and reset when the header is written, so RaceHub counts as
            /// writing for fifteen seconds even before it changes its state byte.
            /// </summary>
            DateTime raceHubState_lastChanged = DateTime.Now;
            TimeSpan timeOut = new TimeSpan(0, 0, 15);




            public SMF_RunningProcs() {

            }

            /// <summary>
            /// Requests 22 + 64 * 1024 = 65558 bytes under a Local\ name, so the block is shared
            /// within the current session. smSize is then replaced by the capacity the view
            /// reports. Any failure leaves isOpen false, and opening is tried again on the next
            /// call.
            /// </summary>
            bool Open() {
                if (this.isOpen) return isOpen;
                try {
                    this.smSize = this.headerSize + (maxNameLength * maxTaskLength);
                    this.mmf = MemoryMappedFile.CreateOrOpen(this.smName, this.smSize);
                    this.ViewStr = mmf.CreateViewStream();
                    this.smSize = this.ViewStr.Capacity;
                    this.accessor = this.mmf.CreateViewAccessor();
                    this.isOpen = true;
                }
                catch {
                    this.isOpen = false;

                }

                return this.isOpen;
            }

            /// <summary>
            /// Resetting isWrittenHeader makes the header get written again after the block is
            /// reopened.
            /// </summary>
            public void Close() {
                if (this.isOpen) {
                    this.isWrittenHeader = false;
                    this.isOpen = false;
                    this.ViewStr.Dispose();
                    this.accessor.Dispose();
                    this.mmf.Dispose();
                }
            }

            /// <summary>
            /// True while less than fifteen seconds have passed since RaceHub's state byte was last
            /// seen to change or since the header was written.
            /// </summary>
            public bool isRaceHubWriting() {
                if ((DateTime.Now - raceHubState_lastChanged) < this.timeOut) return true;
                return false;
            }

            public bool isInitialized() {
                return this.Initialize();
            }

            /// <summary>
            /// Returns true only once the block is open and the header has been written.
            /// </summary>
            bool Initialize() {
                if (!this.writeHeader()) {
                    this.isWrittenHeader = false;
                    return false;
                }
                return this.isWrittenHeader;
            }

            /// <summary>
            /// The whole 22-byte header is written, so RaceHub's state byte at 16 and the task
            /// count at 18 are reset to zero. The service state starts at 1, which is odd and so
            /// means busy.
            /// </summary>
            public bool writeHeader() {
                if (this.isWrittenHeader) return this.isWrittenHeader;
                if (!Open()) return this.isOpen;

                int offset = 0;
                byte[] header = new byte[this.headerSize];
                header[offset++] = (byte)this.currentVersion.Major;
                header[offset++] = (byte)this.currentVersion.Minor;
                header[offset++] = (byte)this.currentVersion.Build;
                header[offset++] = (byte)this.currentVersion.Revision;
                header[offset++] = (byte)this.backwardsCompatibleVersion.Major;
                header[offset++] = (byte)this.backwardsCompatibleVersion.Minor;
                header[offset++] = (byte)this.backwardsCompatibleVersion.Build;
                header[offset++] = (byte)this.backwardsCompatibleVersion.Revision;
                var chunk = BitConverter.GetBytes(maxNameLength);
                Array.Copy(chunk, 0, header, offset, chunk.Length);
                offset += 4;
                chunk = BitConverter.GetBytes(maxTaskLength);
                Array.Copy(chunk, 0, header, offset, chunk.Length);
                offset += 4;

                header[this.offsetState] = 0x01;

                this.ViewStr.Position = 0;
                this.ViewStr.Write(header, 0, header.Length);
                this.isWrittenHeader = true;
                this.raceHubState_lastChanged = DateTime.Now;
                return true;
            }

            public bool WriteData(List<string> procNames) {
                if (isWrittenHeader) {
                    if (!this.Initialize()) return this.isWrittenHeader;
                }

                // The state goes odd before the table is written and even after. From 0 it becomes
                // 1 here and 2 at the end; later passes give 3/4, 5/6 and so on up to 253/254, and
                // then 255 is replaced by 3.
                this.state++;
                if (this.state > 0xFD || this.state % 2 == 0) this.state = 0x03;

                this.ViewStr.Position = this.offsetState;
                this.ViewStr.WriteByte(state);

                int offset = 0;
                // Four bytes for the count plus one 64-byte slot per name. Slots start
                // zero-filled, so shorter names are padded with null bytes. For 300 names the
                // array is 4 + 300 * 64 = 19204 bytes.
                byte[] outArray =
                    new byte[4 + (Math.Min(procNames.Count, maxTaskLength) * maxNameLength)];

                int numRows;
                if (procNames.Count > maxTaskLength) numRows = maxTaskLength;
                else numRows = procNames.Count;

                var numRowsBytes = BitConverter.GetBytes(numRows);
                Array.Copy(numRowsBytes, 0, outArray, offset, numRowsBytes.Length);
                offset += 4;

                for (int x = 0; x < numRows; x++) {
                    var nameBytes = Encoding.Unicode.GetBytes(procNames[x]);
                    
                    // Longer names are cut to 64 bytes. Either way the offset moves by a full
                    // slot, so each name starts at a fixed position.
                    if (nameBytes.Length > maxNameLength) {
                        Array.Copy(nameBytes, 0, outArray, offset, maxNameLength);
                        offset += maxNameLength;
                    }
                    else {
                        Array.Copy(nameBytes, 0, outArray, offset, nameBytes.Length);
                        offset += maxNameLength;
                    }
                }

                // Writing starts at offset 18, so the count lands at 18-21 and the names begin at
                // 22.
                this.ViewStr.Position = this.offsetState + 1;
                this.ViewStr.Write(outArray, 0, outArray.Length);

                // RaceHub's state byte is read after each table write, and any change in its value
                // restarts the fifteen-second timeout.
                byte newRaceHubState = this.accessor.ReadByte(offsetRaceHubState);
                if (newRaceHubState != this.raceHubState) {
                    this.raceHubState = newRaceHubState;
                    this.raceHubState_lastChanged = DateTime.Now;
                }

                this.state++;
                this.ViewStr.Position = this.offsetState;
                this.ViewStr.WriteByte(state);

                return true;
            }

            /// <summary>
            /// Reads the block back, taking the name length and task count from the shared header
            /// rather than the constants. Each slot is decoded as UTF-16, with its trailing null
            /// padding trimmed.
            /// </summary>
            public List<string> GetData() {
                var output = new List<string>();

                ViewStr.Position = 0;
                byte[] header = new byte[this.headerSize];
                ViewStr.Read(header, 0, header.Length);

                int offset = 0;

                var serviceState = header[offsetState];
                serviceState %= 2;

                var version = new Version(header[offset++], header[offset++], header[offset++], header[offset++]);
                var backVersion = new Version(header[offset++], header[offset++], header[offset++], header[offset++]);
                var StringTableMaxStrLength = BitConverter.ToInt32(header, 8);
                var MaxArrayLength = BitConverter.ToInt32(header, 12);
                byte raceHubState = header[offsetRaceHubState];

                var arrayLength = BitConverter.ToInt32(header, offsetState + 1);

                ViewStr.Position = this.headerSize;
                header = new byte[arrayLength * StringTableMaxStrLength];
                ViewStr.Read(header, 0, header.Length);

                for (int x = 0; x < arrayLength; x++) {
                    output.Add(Encoding.Unicode.GetString(header, x * StringTableMaxStrLength, StringTableMaxStrLength).Trim('\0'));
                }

                return output;
            }
        }
    }
}
