/*
 * Activates and refreshes an online licence. The licence key is posted to the licensing server,
 * and the signed token returned is verified with Licence.CheckOnline before use. The key itself is
 * cached in the settings, encrypted with machine-scoped DPAPI. Refresh runs on a schedule or on
 * demand, serializes concurrent callers through a store lease, and writes the outcome back with
 * db.Change. A declined key clears the token and restores Free limits; network or server failures
 * keep the cached token and schedule a retry.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PrireLix {
static class OnlineLicensing {
	const string PublicKey = "<RSAKeyValue><Modulus>5Mrd+gjI0yqPAyFWJsJOETxFrzqg6ReoCVCaRaaNolxgUZ4Pwwkm+slinkIOkijIxQZce3HzEmSXNQ9+iDj1PU5xcOjGuynL0xw4Sc3U5qppxDVEd1Bi6F8+prkSEhj/Fu5PNSjf082bnNflbChS3iaya9g0YAwfeSqCncon8D4wIEUOH/hoeYgiIogu/hcgmbKtcJOpyJ5mVZh4/0HDdmh48djpMI1bYmdnv+5fcN90lLPeM4k8lhhPo61SeuUwxRNoNUMayQF8HL/VEHpnwb40FaYhpDwteBpWS2WwOCt2r/1uZ7oD6WmpE96h828JDV9pJOU8E2QHDo4yO57ywFD3taw4OtoG/fUyZquVEyZoFMOoA5BYYGS8xz3aw5bSB7JT/FE0z7ASZi3HNxSXk74FVD20eCpImyNiaGs7vl1Iv1lCOXO/llBKkwu5wpn9Tke19i3Zx5P2FCJDxa2EM1bRBRc9tzw8NF6T8BWOSTRp0Rbz7YX1AGpKiTufuJkR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	/// <summary>
	/// Online licensing is off whenever the embedded verification key is empty; in that case
	/// Request throws and the store-backed Refresh does nothing.
	/// </summary>
	internal static bool Available { get { return PublicKey.Length > 0; } }

	/// <summary>
	/// LocalMachine scope lets any account on this machine decrypt the value, but a copy taken to
	/// another machine cannot be decrypted.
	/// </summary>
	internal static string Protect(string key) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(key), null, DataProtectionScope.LocalMachine)); }

	internal static string Unprotect(string key) {
		var bytes = ProtectedData.Unprotect(Convert.FromBase64String(key), null, DataProtectionScope.LocalMachine);
		// The decrypted bytes are wiped once the string has been built from them.
		try { return Encoding.ASCII.GetString(bytes); } finally { Array.Clear(bytes, 0, bytes.Length); }
	}

	internal static string Request(string key, bool activate) {
		if(!Available) throw new InvalidOperationException("Online licensing needs a configured signing key.");
		// Keys must be the fixed prefix followed by exactly 43 letters, digits, underscores or
		// hyphens. This also keeps quotes out of the hand-built JSON below.
		if(!Regex.IsMatch(key, "\\ANR-[A-Za-z0-9_-]{43}\\z")) throw new InvalidOperationException("Enter a valid Dradetec licence key.");
		var request = (HttpWebRequest)WebRequest.Create("https://licensing.dradetec.example" + (activate ? "/v1/activate" : "/v1/refresh"));
		request.Method = "POST"; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 5000; request.ContentType = "application/json";
		var payload = Encoding.ASCII.GetBytes("{\"key\":\"" + key + "\",\"machine\":\"" + Licence.Machine + "\"}");
		request.ContentLength = payload.Length;
		try {
			using(var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
			using(var response = (HttpWebResponse)request.GetResponse()) {
				if(response.StatusCode != HttpStatusCode.OK) throw new IOException("Unexpected licensing server response.");
				// A 200 response whose token fails verification is treated like a server error
				// rather than returned.
				var token = ReadResponse(response); if(!Licence.CheckOnline(token, DateTime.UtcNow).Pro) throw new IOException("The licensing server returned an invalid signed licence."); return token;
			}
		} catch(WebException error) {
			// Only a 403 whose body is exactly "inactive" means the key was declined, which
			// returns null. Every other WebException becomes an IOException whose message callers
			// can show.
			using(var response = error.Response as HttpWebResponse) if(response != null && response.StatusCode == HttpStatusCode.Forbidden && ReadResponse(response) == "inactive") return null;
			throw new IOException("Could not reach the licensing server. Try again later.", error);
		}
	}

	static string ReadResponse(HttpWebResponse response) {
		using(var reader = new StreamReader(response.GetResponseStream(), Encoding.ASCII)) {
			// Reading one character past the limit detects oversized bodies: 8192 characters pass,
			// while a body of 8193 or more fills the buffer and throws.
			var buffer = new char[8193]; var length = reader.ReadBlock(buffer, 0, buffer.Length);
			if(length > 8192) throw new IOException("Licensing server response was too large.");
			return new string(buffer, 0, length);
		}
	}

	internal static void Refresh(Store db, DateTime now, bool force = false) {
		if(!Available) return;
		Refresh(db, now, key => Request(key, false), force);
	}

	internal static void Refresh(Store db, DateTime now, Func<string,string> fetchToken, bool force = false) {
		// The due check runs once without the lease to skip cheaply, then again under the lease,
		// because another caller may have refreshed in the meantime.
		var current = db.Read(); if(string.IsNullOrEmpty(current.OnlineKey) || (!force && current.NextLicenceCheck > now.Ticks)) return;
		using(var _ = db.Lease("licence-refresh", 250)) {
			current = db.Read();
			if(string.IsNullOrEmpty(current.OnlineKey) || (!force && current.NextLicenceCheck > now.Ticks)) return;
			string replacement = null, failure = null;
			try { replacement = fetchToken(Unprotect(current.OnlineKey)); }
			catch(Exception error) { failure = error is IOException ? error.Message : "Could not complete the licence check."; db.Log("Licence refresh failed. " + error.GetType().Name); }
			var completed = DateTime.UtcNow;
			db.Change(settings => {
				// If the key or token changed while the request ran, this result is discarded so
				// it cannot overwrite newer state.
				if(settings.OnlineKey != current.OnlineKey || settings.Token != current.Token) return;
				if(failure != null) { settings.ValidationStatus = failure + " Retain will retry in 15 minutes."; settings.NextLicenceCheck = completed.AddMinutes(15).Ticks; return; }
				settings.Token = replacement ?? "";
				// A declined key clears the token, restores the Free binding and retries in
				// fifteen minutes, whereas a failure above leaves the token untouched.
				if(replacement == null) { settings.ValidationStatus = "The server declined this licence. Free limits apply."; settings.NextLicenceCheck = completed.AddMinutes(15).Ticks; Licence.RestoreFreeBinding(settings); return; }
				settings.RecordValidation(completed);
			});
		}
	}
}
}
