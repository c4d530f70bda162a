namespace AppUpdater;

    // Links the NAS once per process at startup, starting Tailscale first
    // when it is stopped.
    public static class AwayStartup
    {
        private static int _ran;

        // Patient callers try up to 4 times, 8 seconds apart; others try once.
        public static Task RunAsync(bool patient)
        {
            return Task.Run(() =>
            {
                // Only the first caller proceeds. Later calls return at once, even while the first
                // is still running, and even when it stopped because no login applied.
                if (Interlocked.Exchange(ref _ran, 1) == 1) return;   // once per process
                if (!NasLinkService.Applies()) return;          // no own NAS login here
                // The state is read once. Only a Stopped result here leads to a start.
                var (state, _) = TailscaleService.Check();
                int tries = patient ? 4 : 1;
                for (int i = 0; i < tries; i++)
                {
                    if (NasLinkService.EnsureLinked().Linked) return;
                    // A stopped Tailscale is started once, after the first attempt.
                    if (i == 0 && state == TailscaleState.Stopped)
                    {
                        var (_, msg, _) = TailscaleService.Start();
                        Console.Error.WriteLine("Tailscale was stopped; start: " + msg);
                        TailscaleService.Check();
                    }
                    // There is no wait after the last try. A patient run waits at most 3 × 8 = 24
                    // seconds between attempts.
                    if (i < tries - 1) Thread.Sleep(8000);
                }
            });
        }
    }
