/*
 * Keeps a signed-in account's local session in step with the server. Session runs under the serial
 * lock. It checks that the reply belongs to the stored account and records license status, plan
 * and trial. It revokes rights when the collection lacks the companion or reports a newer rights
 * revision, then registers or proves the device and validates the returned license before loading
 * gifts or postcards. Errors become device problems, revocation or a dropped gift, and are
 * rethrown. ReplayGift uses DeviceProofHeaders, which signs a server challenge with the device
 * key, to resend a stored pending gift claim and merge its postcard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PeldaRo {
    internal sealed partial class PipCloud {
        async Task Session() {
            await serial.WaitAsync();
            try {
                if (session.DeviceDetached) throw new InvalidOperationException("Device was unlinked");
                await RefreshAccess();
                var dto = await Send("me?trialMachine=" + MachineTrialId(), null);
                Dictionary<string, object> data = dto;
                // A mismatch in either the account id or the case-insensitive email drops the
                // stored login before anything from the reply is stored.
                if (Field(data, "accountId") != session.Account || !String.Equals(Field(data, "email"), email, StringComparison.OrdinalIgnoreCase)) { ForgetLogin(); throw new InvalidDataException("Wrong account"); }
                IDictionary<string, object> license = data.TryGetValue("license", out var lic) ? lic as IDictionary<string, object> : null;
                bool unlicensed = Field(license, "status")=="unlicensed";
                if (unlicensed != session.Unlicensed) { session.Unlicensed = unlicensed; Save(); }
                string plan = Field(license, "planCode");
                if (plan != session.PlanCode) { session.PlanCode = plan; Save(); }
                // Trial data is read only for unlicensed accounts; licensed ones pass null to
                // ReadTrial.
                ReadTrial(unlicensed && data.TryGetValue("trial", out var trial) ? trial : null);
                if (unlicensed) {
                    // With no rights and no token there is nothing to revoke, so only the gift is
                    // cleared; either way the method returns before the collection and device
                    // steps.
                    session.DeviceProblem = null; if (rights != null || !String.IsNullOrEmpty(session.Token)) Revoke(); else ClearGift(); return;
                }
                dto = await Send("me/collection", null);
                Dictionary<string, object> collection = dto;
                IEnumerable items = collection["items"] as IEnumerable; long rev = Convert.ToInt64(collection["rightsRevision"]);
                if (items == null) throw new InvalidDataException("Collection");
                if (!items.Cast<object>().Contains("winter.companion.pip") && Owns) {
                    // Math.Max keeps the stored revision from going backwards: stored 7 and server
                    // 5 stays 7.
                    session.Revision = Math.Max(session.Revision, rev); Revoke();
                }
                // Loaded rights older than the server's revision, say 3 against 4, are revoked and
                // the stored revision becomes 4.
                if (rights != null && rights.rightsRevision < rev) { session.Revision = rev; Revoke(); }
                using (var key = DeviceKey(true)) {
                    // Activation happens only while no device id is stored; later runs reuse the
                    // id and go straight to the offline proof.
                    if (String.IsNullOrEmpty(session.Device)) { session.Device = Field(await ProveDevice(key, "activate"), "deviceId"); Save(); }
                    Dictionary<string, object> proof = await ProveDevice(key, "offline");
                    // The device problem is cleared only after the license from the offline proof
                    // validates.
                    Validate(Field(proof, "licenseJws"), true); session.DeviceProblem = null; Save();
                }
                if (Owns) await LoadGifts(); else { ClearGift(); await LoadCards(); }
            } catch (PipHttpError e) {
                ClearGift();
                // These three codes are kept as the device problem; a revoked device also loses
                // its id, so the next run activates again.
                if (e.Code=="device_limit_reached" || e.Code=="device_revoked" || e.Code=="select_devices_to_keep") {
                    session.DeviceProblem = e.Code; if (e.Code=="device_revoked") session.Device = null; Save();
                }
                // A 401 also resets the stored access expiry to zero.
                if (e.Status==401 || e.Status==403 || e.Code=="select_devices_to_keep") { Revoke(); if (e.Status==401) { session.AccessUntil = 0; Save(); } }
                throw;
            } catch (PipDeviceKeyError) { Revoke(); throw; }
            catch (HttpRequestException) { ClearGift(); throw; } catch (TaskCanceledException) { ClearGift(); throw; }
            finally { serial.Release(); }
        }

        /// <summary>
        /// Requests a gift challenge for the stored device and returns the device id, the challenge
        /// id and an ECDSA SHA-256 signature over the decoded challenge payload, encoded for a
        /// header.
        /// </summary>
        async Task<Dictionary<string,string>> DeviceProofHeaders() {
            var pendingChallenge = await Send("devices/challenges", new { purpose = "pip-gift", deviceId = session.Device });
            using (var key = DeviceKey(false)) using (var sign = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 }) {
                return new Dictionary<string,string>{
                    {"X-Device-Id", session.Device}, {"X-Challenge-Id", Field(pendingChallenge, "challengeId")},
                    {"X-Device-Signature", PipLicense.Encode(sign.SignData(PipLicense.Decode(Field(pendingChallenge, "payload"))))}
                };
            }
        }

        async Task LoadCards() {
            Dictionary<string, object> data = await Send("companions/pip/postcards", null);
            if (!data.TryGetValue("postcards", out var raw) || !(raw is IEnumerable)) throw new InvalidDataException("Postcards");
            // Entries without a valid code are dropped and the rest deduplicated and sorted, so
            // repeated loads store the same array.
            session.Cards = ((IEnumerable)raw).Cast<object>().Select(o=>Field(o as IDictionary<string,object>,"code")).Where(ValidCard).Distinct().OrderBy(x=>x).ToArray();
            Save();
        }

        async Task ReplayGift() {
            if (session.ClaimId!=null) {
                var p=await DeviceProofHeaders();
                Dictionary<string, object> data = await Send("companions/pip/gifts/daily", new { gameDay = session.ClaimDay, giftId = session.ClaimId }, true, session.ClaimKey, p);
                // The receipt must echo the same gift id and day and carry a claim time; otherwise
                // the exception leaves the pending claim in place.
                if (Field(data,"giftId")!=session.ClaimId || Field(data,"gameDay")!=session.ClaimDay || String.IsNullOrEmpty(Field(data,"claimedAt"))) throw new InvalidDataException("Gift receipt");
                string code=Field(data,"postcardCode"); if (code!=null && !ValidCard(code)) throw new InvalidDataException("Unknown postcard");
                if (code!=null) session.Cards=Cards.Concat(new[]{code}).Distinct().OrderBy(x=>x).ToArray();
                // The gift is cleared only when the replayed claim is the current parcel.
                if (session.ClaimId==parcel) ClearGift();
                // replayedDay takes ClaimDay before ClearPending runs.
                replayedDay=session.ClaimDay; ClearPending(); Save();
            }
        }
    }
}
