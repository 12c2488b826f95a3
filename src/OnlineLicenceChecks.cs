/*
 * Runs one stage of an end-to-end licensing check against a store rooted at the given folder and
 * returns a process exit code: 0 when every requirement passes, 1 on the first failure. The stage,
 * the test key and an optional file holding a signed token come from environment variables. Stages
 * share state through the store across separate runs. The refresh, outage and revoke stages
 * compare against the settings read before the stage and assume activate has already stored a
 * token and the cached key.
 */
using System;
using System.IO;
using System.Linq;

namespace PrireLix {
static class OnlineLicenceChecks {
	internal static int Run(string root) {
		try {
			var key = Environment.GetEnvironmentVariable("RETAIN_TEST_KEY");
			var db = new Store(root);
			if(string.IsNullOrEmpty(key)) throw new Exception("Test key missing.");
			var before = db.Read();
			// An empty store gets one location in a fixture folder. The revoke stage later reads
			// it with Single, so it expects exactly one entry.
			if(before.Entries.Count == 0) { var folder = Directory.CreateDirectory(Path.Combine(root, "fixture")).FullName; db.Save(new Entry { Name = "Test location", Folder = folder }); }
			var now = DateTime.UtcNow; var fixture = Environment.GetEnvironmentVariable("RETAIN_TEST_TOKEN_FILE");
			switch(Environment.GetEnvironmentVariable("RETAIN_TEST_STAGE")) {
			case "activate":
				// A token file replaces the network call, so the remaining checks can run offline.
				var token = !string.IsNullOrEmpty(fixture) ? File.ReadAllText(fixture) : OnlineLicensing.Request(key, true);
				Require(Licence.CheckOnline(token, now).Pro, "Signed Professional licence accepted");
				// Checking the same token fifteen days later must fail, showing the signed licence
				// stops working without a refresh.
				Require(!Licence.CheckOnline(token, now.AddDays(15)).Pro, "Offline window expires");
				db.Change(settings => { settings.Token = token; settings.OnlineKey = OnlineLicensing.Protect(key); settings.RecordValidation(now); });
				// The saved workspace file must not contain the key in clear text, only its
				// machine-protected form.
				Require(!File.ReadAllText(Path.Combine(root, "workspace.xml")).Contains(key), "Machine protects the cached key");
				break;
			case "refresh":
				var contacted = false;
				Func<string,string> decline = k => { contacted = true; return null; };
				// Right after activation the next check is not yet due, so a non-forced refresh
				// must not call the fetcher.
				OnlineLicensing.Refresh(db, now, decline); Require(!contacted, "Scheduled check waits until due");
				if(!string.IsNullOrEmpty(fixture)) OnlineLicensing.Refresh(db, now, stored => { Require(stored == key, "Refresh decrypts the stored key"); var signed = File.ReadAllText(fixture); Require(Licence.CheckOnline(signed, now).Pro, "Renewed signature is valid in Windows"); return signed; }, true);
				else OnlineLicensing.Refresh(db, now, true);
				var after = db.Read(); Require(after.Token != before.Token && Licence.Current(after).Pro, "Refresh replaces the signed licence");
				Require(after.LastSuccessfulValidation >= now.Ticks, "Manual validation updates the success timestamp");
				Require(after.NextLicenceCheck == after.LastSuccessfulValidation + TimeSpan.TicksPerDay, "Successful refresh schedules the next daily check");
				var running = Licence.Current(after); Require(running.OfflineEnd > now.Ticks && running.OfflineEnd <= running.SubscriptionEnd, "Displayed offline expiry respects subscription end");
				break;
			case "outage":
				db.Change(settings => settings.NextLicenceCheck = 0);
				// This refresh uses the real licensing request, so the stage expects it to fail
				// and keep the cached licence.
				OnlineLicensing.Refresh(db, now, false);
				var outage = db.Read();
				Require(outage.Token == before.Token && Licence.Current(outage).Pro, "Outage keeps the verified cached licence");
				Require(outage.LastSuccessfulValidation == before.LastSuccessfulValidation, "Outage preserves last success");
				// The retry time must be fifteen minutes after a moment between the stage start
				// and now, because Refresh stamps its own completion time.
				Require(outage.NextLicenceCheck >= now.AddMinutes(15).Ticks && outage.NextLicenceCheck <= DateTime.UtcNow.AddMinutes(15).Ticks, "Outage schedules a retry");
				break;
			case "revoke":
				// A fetcher returning null takes the same path as a server that declines the key.
				if(!string.IsNullOrEmpty(fixture)) OnlineLicensing.Refresh(db, now, storedKey => null, true); else OnlineLicensing.Refresh(db, now, true);
				var revoked = db.Read();
				Require(!Licence.Current(revoked).Pro && revoked.Token == "", "Revoked key returns to Free");
				Require(revoked.LastSuccessfulValidation == before.LastSuccessfulValidation, "Revocation preserves the historical success time");
				Require(revoked.FreeFolder == before.FreeFolder && Licence.Current(revoked).Allows(revoked, revoked.Entries.Single()), "Original Free destination remains usable");
				break;
			default: throw new Exception("Unknown test stage.");
			}
			return 0;
		} catch(Exception error) { Console.Error.WriteLine(error.Message); return 1; }
	}

	/// <summary>
	/// Prints PASS for each condition that holds. A failing condition throws, which ends the stage
	/// in the catch above with exit code 1.
	/// </summary>
	static void Require(bool condition, string message) { if(!condition) throw new Exception("FAIL " + message); Console.WriteLine("PASS " + message); }
}
}
