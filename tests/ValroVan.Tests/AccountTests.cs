using System;
using System.Linq;
using StandIn;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class AccountTests
    {
        readonly AppFixture app;

        public AccountTests(AppFixture app) => this.app = app;

        [Fact]
        public void SignUpChangePasswordLogBackInAndDeleteTheAccount()
        {
            var email = AccountSteps.NewEmail();
            app.SignUp(email, "first-pass");

            // A wrong current password is refused; the right one changes it.
            int start = app.Screen.Length;
            Host.QueueAnswer(LocalizedStrings.EditPassword);
            Host.QueueAnswer("not-the-password");
            Host.QueueAnswer("second-pass");
            app.TapMenuItem(LocalizedStrings.Account);
            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.EditPasswordError)));
            start = app.Screen.Length;
            Host.QueueAnswer(LocalizedStrings.EditPassword);
            Host.QueueAnswer("first-pass");
            Host.QueueAnswer("second-pass");
            app.TapMenuItem(LocalizedStrings.Account);
            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.PasswordChangedSuccessfully)));
            app.LogOut();

            Assert.True(app.LogIn(email, "second-pass"));
            app.DeleteAccount();

            Assert.False(app.LogIn(email, "second-pass"));
        }

        [Fact]
        public void WrongPasswordIsRefusedAndTheRightOneIsKeptUntilLogout()
        {
            int start = app.Screen.Length;
            Assert.False(app.LogIn("reader@example.com", "wrong"));
            Assert.Contains(app.Screen.Skip(start), line => line.Contains(LocalizedStrings.LoginIncorrect));
            Assert.True(string.IsNullOrEmpty(app.OnMain(() => PreferencesManager.GetSecureString("shelf_user"))));

            var events = Microsoft.AppCenter.Analytics.Analytics.Events;
            int eventsBefore;
            lock (events) eventsBefore = events.Count;
            Assert.True(app.LogIn("reader@example.com", "reader123"));
            Assert.Equal("reader@example.com", app.OnMain(() => PreferencesManager.GetSecureString("shelf_user")));
            // The login is recorded for analytics with the user and the tag the server gave.
            app.WaitUntil(() => { lock (events) return events.Skip(eventsBefore).Any(e => e.Name == "login"); });
            lock (events)
            {
                var login = events.Skip(eventsBefore).First(e => e.Name == "login");
                Assert.Equal("reader@example.com", login.Properties["user"]);
                Assert.Equal("demo", login.Properties["usertag"]);
            }

            app.LogOut();
            Assert.True(string.IsNullOrEmpty(app.OnMain(() => PreferencesManager.GetSecureString("shelf_user"))));
        }

        [Fact]
        public void SignupAndPasswordRecoveryRefuseWhatTheServerRefuses()
        {
            int start = app.Screen.Length;
            app.TapMenuItem(LocalizedStrings.Login);
            app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() != null);

            // An account that exists already, then an unknown address for password recovery.
            app.OnMain(() => AppFixture.FindAll<Button>(AppFixture.Shown<ShelfLoginPage>()).First(b => b.Text == LocalizedStrings.LoginWinCreateAccountButtonCaption).SendClicked());
            app.WaitUntil(() => AppFixture.Shown<ShelfSignupPage>() != null);
            app.OnMain(() => AccountSteps.FillSignup("reader@example.com", "another"));
            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.SignUpAccountAlreadyExists)));
            app.OnMain(() => AppFixture.FindAll<Button>(AppFixture.Shown<ShelfSignupPage>()).First(b => b.Text == LocalizedStrings.Cancel).SendClicked());
            app.WaitUntil(() => AppFixture.Shown<ShelfSignupPage>() == null);

            Host.QueueAnswer("nobody@example.com");
            app.OnMain(() =>
            {
                var label = AppFixture.FindAll<Label>(AppFixture.Shown<ShelfLoginPage>()).First(l => l.Text == LocalizedStrings.LoginWinForgotPasswordLabel);
                ((TapGestureRecognizer)label.GestureRecognizers[0]).SendTapped(label);
            });
            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.ForgotPasswordUnknownUserMessage)));
            app.OnMain(() => AppFixture.FindAll<Button>(AppFixture.Shown<ShelfLoginPage>()).First(b => b.Text == LocalizedStrings.Cancel).SendClicked());
            app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() == null);

            Assert.Null(app.OnMain(() => LoginManager.CurrentUser));
        }
    }

    /// <summary>What a user does with an account, through the shelf page's menu and the login and signup pages.</summary>
    public static class AccountSteps
    {
        public static string NewEmail() => "user-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";

        /// <summary>Fills the signup page in front and taps its button (on the main thread).</summary>
        public static void FillSignup(string email, string password)
        {
            var signup = AppFixture.Shown<ShelfSignupPage>();
            var entries = AppFixture.FindAll<Entry>(signup);
            entries[0].Text = email;
            entries[1].Text = password;
            AppFixture.FindAll<Switch>(signup).First().IsToggled = true;
            AppFixture.FindAll<Button>(signup).First(b => b.Text == LocalizedStrings.LoginWinCreateAccountButtonCaption).SendClicked();
        }

        /// <summary>Signs up through the login page in front (or opened from the menu); the new user ends logged in.</summary>
        public static void SignUp(this AppFixture app, string email, string password)
        {
            if (app.OnMain(() => AppFixture.Shown<ShelfLoginPage>()) == null)
            {
                app.TapMenuItem(LocalizedStrings.Login);
                app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() != null);
            }
            app.OnMain(() => AppFixture.FindAll<Button>(AppFixture.Shown<ShelfLoginPage>()).First(b => b.Text == LocalizedStrings.LoginWinCreateAccountButtonCaption).SendClicked());
            app.WaitUntil(() => AppFixture.Shown<ShelfSignupPage>() != null);
            app.OnMain(() => FillSignup(email, password));
            app.WaitUntil(() => LoginManager.CurrentUser == email && AppFixture.Shown<ShelfLoginPage>() == null && AppFixture.Shown<ShelfSignupPage>() == null);
        }

        /// <summary>Logs in through the login page in front (or opened from the menu); false when refused, with the page closed.</summary>
        public static bool LogIn(this AppFixture app, string email, string password)
        {
            if (app.OnMain(() => AppFixture.Shown<ShelfLoginPage>()) == null)
            {
                app.TapMenuItem(LocalizedStrings.Login);
                app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() != null);
            }
            int start = app.Screen.Length;
            app.OnMain(() =>
            {
                var page = AppFixture.Shown<ShelfLoginPage>();
                var entries = AppFixture.FindAll<Entry>(page);
                entries[0].Text = email;
                entries[1].Text = password;
                AppFixture.FindAll<Button>(page).First(b => b.Text == LocalizedStrings.Login).SendClicked();
            });
            app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() == null || app.Screen.Skip(start).Any(line => line.StartsWith("[alert] answer")));
            if (app.OnMain(() => AppFixture.Shown<ShelfLoginPage>()) == null)
                return true;
            app.OnMain(() => AppFixture.FindAll<Button>(AppFixture.Shown<ShelfLoginPage>()).First(b => b.Text == LocalizedStrings.Cancel).SendClicked());
            app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() == null);
            return false;
        }

        public static void LogOut(this AppFixture app)
        {
            Host.QueueAnswer(LocalizedStrings.Logout);
            Host.QueueAnswer(LocalizedStrings.Logout);
            app.TapMenuItem(LocalizedStrings.Account);
            app.WaitUntil(() => LoginManager.CurrentUser == null);
        }

        public static void DeleteAccount(this AppFixture app)
        {
            int start = app.Screen.Length;
            Host.QueueAnswer(LocalizedStrings.DeleteMyAccount);
            Host.QueueAnswer(LocalizedStrings.DeleteMyAccount);
            app.TapMenuItem(LocalizedStrings.Account);
            app.WaitUntil(() => LoginManager.CurrentUser == null && app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.DeleteMyAccountSuccessful)));
        }
    }
}
