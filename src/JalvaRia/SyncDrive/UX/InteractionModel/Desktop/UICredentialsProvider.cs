/*
 * Collects login credentials by showing LoginForm modally in a loop until the user signs in,
 * cancels, or confirms the locale-mismatch delete prompt. After return, Username, Cancelled and
 * IsLoggedIn reflect the last dialog shown.
 */
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    class UICredentialsProvider : ICredentialsProvider
    {
        public UICredentialsProvider()
        {
        }

        #region ICredentialsProvider Members

        public bool Cancelled
        {
            get;
            set;
        }

        public bool IsLoggedIn
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public void GetCredentials(string userName)
        {
			bool finished = false;
			this.Username = userName;
            while (!finished)
            {
                // Each pass creates a fresh form, always seeded with the caller's userName rather
                // than the name typed last time. The form is published as
                // Program.LoginFormInstance and subscribed to settings changes only while it is
                // shown.
                LoginForm loginForm = new LoginForm(userName);

                Program.LoginFormInstance = loginForm;
				Program.SettingsFormInstance.OnSettingsChangedAtLogIn += loginForm.OnSettingsChangedAtLogin;
                loginForm.ShowDialog();
				// On a locale mismatch with a confirmed delete, the result becomes whatever
				// FixMismatchedLCIDs returns and the loop ends either way; declining shows the
				// login form again.
				if (loginForm.LoginResult == LoginStates.LOGIN_DISPLAY_LOCALE_MISSING) {
					InfrastructureDirector.ThreadingManager.SetCulture(InfrastructureDirector.PersistenceManager.Registry.LanguageToUse);
					DeleteConfirmMessageBox dcmb = new DeleteConfirmMessageBox();
					dcmb.ShowDialog();
					if (dcmb.DeleteConfirm) {
						loginForm.LoginResult = ApplicationDirector.AuthManager.FixMismatchedLCIDs();
						finished = true;
					}
				}
				if (loginForm.LoginResult == LoginStates.LOGIN_CANCELLED || loginForm.LoginResult == LoginStates.LOGIN_SUCCEEDED)
					finished = true;
				
				// Unsubscribed before the next pass creates another form, so the settings event
				// holds at most one login form at a time.
				Program.SettingsFormInstance.OnSettingsChangedAtLogIn -= loginForm.OnSettingsChangedAtLogin;
                Username = loginForm.Username;
                Cancelled = (loginForm.LoginResult == LoginStates.LOGIN_CANCELLED);
                IsLoggedIn = (loginForm.LoginResult == LoginStates.LOGIN_SUCCEEDED);
                Program.LoginFormInstance = null;
                loginForm.Dispose();
            }
        }

        #endregion
    }
}
