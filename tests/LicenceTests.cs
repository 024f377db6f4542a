using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Garrinia.Tests
{
    public class LicenceTests
    {
        static readonly FieldInfo Current = typeof(Auth).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo LastTouch = typeof(Auth).GetField("lastTouch", BindingFlags.NonPublic | BindingFlags.Static);
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        public LicenceTests()
        {
            Auth.Logout();
            LastTouch.SetValue(null, 0L);
            if (File.Exists(Paths.StateFile)) File.Delete(Paths.StateFile);
        }

        [Fact]
        public void LoginRefusesAMadeUpKeyAndStartsNoSession()
        {
            string key = "ZV1-YW5hfFBST3wwfCo.c2lnbmF0dXJh";
            var ex = Assert.Throws<InvalidOperationException>(() => H.Run("{'cmd':'login','user':'ana','key':'" + key + "'}"));
            Assert.Equal("La clave no es válida: la firma no coincide.", ex.Message);
            Assert.False(Auth.Logged);
            Assert.Null(StateStore.Load());
            Assert.DoesNotContain(key, File.ReadAllText(Path.Combine(Paths.Logs, "garrinia.log")));
        }

        [Theory]
        [InlineData(" ", "ZV1-a.b", "Escribe tu usuario.")]
        [InlineData("ana", "", "Escribe tu clave de licencia.")]
        [InlineData("ana", "ABC-YW5h.c2ln", "La clave no tiene un formato válido.")]
        [InlineData("ana", "ZV1-YW5h", "La clave no tiene un formato válido.")]
        [InlineData("ana", "ZV1-Y*5h.c2ln", "La clave no tiene un formato válido.")]
        public void ValidateGivesEachRefusalItsMessage(string user, string key, string message)
        {
            string error;
            Assert.Null(Lic.Validate(key, user, out error));
            Assert.Equal(message, error);
        }

        [Fact]
        public void DayNumbersAndDatesAgree()
        {
            Assert.Equal(0, Lic.DayNumber(new DateTime(1970, 1, 1, 23, 59, 0, DateTimeKind.Utc)));
            int day = Lic.DayNumber(new DateTime(2026, 12, 13, 18, 30, 0, DateTimeKind.Utc));
            Assert.Equal(new DateTime(2026, 12, 13), Lic.DayToDate(day));
            Assert.Equal(day + 1, Lic.DayNumber(Lic.DayToDate(day + 1)));
        }

        [Fact]
        public void TheGateEndsAnExpiredSession()
        {
            Assert.False(Auth.Check(out string error));
            Assert.Equal("Sesión no iniciada.", error);

            int today = Lic.DayNumber(DateTime.UtcNow);
            Current.SetValue(null, new License { User = "ana", ExpiryDay = today });
            Assert.True(Auth.Check(out error)); // valid through its last day
            Current.SetValue(null, new License { User = "ana", ExpiryDay = today - 1 });
            Assert.False(Auth.Check(out error));
            Assert.Equal("Tu licencia expiró el " + Lic.DayToDate(today - 1).ToString("dd/MM/yyyy") + ".", error);
            Assert.False(Auth.Logged);
        }

        [Fact]
        public void TheGateRefusesAClockRollbackButKeepsTheSession()
        {
            Current.SetValue(null, new License { User = "ana", Lifetime = true });
            StateStore.Save(new SessionState { User = "ana", LastSeenUtc = Now + 7 * 3600 });
            Assert.False(Auth.Check(out string error));
            Assert.Contains("retrocedió", error);
            Assert.True(Auth.Logged);

            // Within six hours passes, and the last-seen time is rewritten at most once a minute.
            StateStore.Save(new SessionState { User = "ana", LastSeenUtc = Now + 3600 });
            Assert.True(Auth.Check(out error));
            StateStore.Save(new SessionState { User = "ana", LastSeenUtc = Now - 30 });
            Assert.True(Auth.Check(out error));
            LastTouch.SetValue(null, Now - 61);
            StateStore.Save(new SessionState { User = "ana", LastSeenUtc = Now - 30, LastDay = 5 });
            Assert.True(Auth.Check(out error));
            SessionState st = StateStore.Load();
            Assert.True(st.LastSeenUtc >= Now - 2);
            Assert.Equal(Lic.DayNumber(DateTime.UtcNow), st.LastDay);

            Assert.Equal(true, H.Run("{'cmd':'logout'}"));
            Assert.False(Auth.Logged);
        }

        [Fact]
        public void TheMachineIdIsStableAndCopiesToTheClipboard()
        {
            var app = H.Obj(H.Run("{'cmd':'app'}"));
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", (string)app["hwid"]);
            Assert.Equal(false, app["logged"]);
            using (MainForm form = new MainForm())
            {
                H.Run("{'cmd':'copy','text':'" + app["hwid"] + "'}", form);
                Assert.Equal(app["hwid"], H.Run("{'cmd':'paste'}", form));
            }
        }
    }
}
