/*
 * Runs a single-instance background loop that publishes the machine's process names into shared
 * memory every half second and exits once RaceHub is no longer detected.
 */
using RacehubServiceConsole;
using System.Diagnostics;
using System.Threading;

namespace RaceHub_Service {
    static class Program {
		static Service _service;

        public static void Main(string[] args) {
            var pid = Process.GetCurrentProcess().Id;
            // Any other process with this name means an instance is already running, so this one
            // returns without touching shared memory.
            var processes = Process.GetProcessesByName("RaceHub_Service");
            bool isOnlyProcess = true;
            foreach (var process in processes) {
                if (process.Id != pid) {
                    isOnlyProcess = false;
                    process.Dispose();
                    break;
                }
            }

            if (!isOnlyProcess) return;

			_service = new Service();
			_service.Tick();

            while (_service.SmfRef.isRaceHubRunning()) {
                Thread.Sleep(500);
                _service.Tick();
            }

        }

    }

    public class Service {
		public readonly SMF SmfRef = new SMF();

		public void Tick() {
			this.SmfRef.Refresh();

			if (!this.SmfRef.isRaceHubRunning()) {
				this.SmfRef.Close();
			}
		}
    }

}
