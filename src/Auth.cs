/*
 * Keeps the one active license for the process behind a single lock. Login validates a key through
 * Lic.Validate and refuses when the stored session state shows a last-seen time more than six
 * hours ahead of the current clock. Otherwise it records the user, masked key, hardware id and
 * timestamps, then makes the license current. Check is meant to run after Login: it drops an
 * expired license, repeats the clock test and rewrites the stored last-seen time at most once a
 * minute.
 */
using System;

namespace Garrinia
{
    internal static class Auth
    {
        /// <summary>
        /// Every read and write of current and lastTouch happens under this lock, so Login, Check
        /// and Logout never interleave.
        /// </summary>
        static readonly object Gate = new object();
        static License current;
        static long lastTouch;

        public static License Current { get { lock (Gate) return current; } }
        public static bool Logged { get { return Current != null; } }

        public static License Login(string user, string key, out string error)
        {
            lock (Gate)
            {
                error = null;
                License lic = Lic.Validate(key, user, out error);
                if (lic == null) return null;

                long now = Now();
                SessionState st = StateStore.Load();
                // Six hours of slack allows small clock corrections: a stored LastSeenUtc of
                // 100000 with now at 78000 exceeds 78000 + 21600 = 99600, so login is blocked.
                if (st != null && st.LastSeenUtc > now + 6 * 3600L)
                {
                    error = "Detectamos que el reloj del sistema retrocedió. Restablece la fecha y hora automática e inténtalo de nuevo.";
                    Log.Write("Login bloqueado: retroceso de reloj (" + st.LastSeenUtc + " > " + now + ")");
                    return null;
                }
                if (st == null) st = new SessionState();
                if (st.ActivatedUtc == 0) st.ActivatedUtc = now;
                st.User = lic.User;
                st.KeyMask = lic.MaskedKey;
                st.Hwid = Hwid.Value;
                st.LastSeenUtc = now;
                // Math.Max keeps LastDay from moving backwards even if the clock does.
                st.LastDay = Math.Max(st.LastDay, Lic.DayNumber(DateTime.UtcNow));
                StateStore.Save(st);

                current = lic; lastTouch = now;
                Log.Write("Login OK: " + lic.User + " (" + lic.PlanName + ", owner=" + lic.HwidBound + ")");
                return lic;
            }
        }

        public static bool Check(out string error)
        {
            lock (Gate)
            {
                error = null;
                if (current == null) { error = "Sesión no iniciada."; return false; }
                int today = Lic.DayNumber(DateTime.UtcNow);
                if (!current.Lifetime && today > current.ExpiryDay)
                {
                    error = "Tu licencia expiró el " + Lic.DayToDate(current.ExpiryDay).ToString("dd/MM/yyyy") + ".";
                    current = null;
                    return false;
                }
                long now = Now();
                SessionState st = StateStore.Load();
                // Unlike expiry, a rolled-back clock leaves current set, so Check passes again
                // once the clock is corrected.
                if (st != null && st.LastSeenUtc > now + 6 * 3600L) { error = "El reloj del sistema retrocedió. Restablece la fecha y hora para continuar."; return false; }
                // The 60-second throttle keeps frequent Check calls from saving state every time.
                if (st != null && now - lastTouch > 60)
                {
                    st.LastSeenUtc = now;
                    st.LastDay = Math.Max(st.LastDay, today);
                    StateStore.Save(st);
                    lastTouch = now;
                }
                return true;
            }
        }

        public static void Logout()
        {
            lock (Gate) { Log.Write("Logout: " + (current != null ? current.User : "-")); current = null; }
        }

        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    }
}
