/*
 * Provides one shared controller, reached through getUIs, that owns the application's forms and
 * switches between them. The login, main, message and preference forms stay null until something
 * first needs one; the broadcast methods such as setDeviceName and hideAll create any missing form
 * before acting on it. Navigation hides every form and then shows one. Further helpers swap
 * control images on mouse states and show message boxes, turning the user's choice into an
 * integer.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RunWatch
{
    public class UIController
    {

        /// <summary>
        /// Single shared instance, created on the first call to getUIs while _uiLock is held.
        /// </summary>
        private static UIController _ui = null;
        private static object _uiLock = new object();

        /// <summary>
        /// SelectDeviceForm and LoggerForm are built eagerly when the single instance is
        /// constructed, unlike the four forms below, which start null.
        /// </summary>
        public SelectDeviceForm _selectDeviceForm = new SelectDeviceForm();
        private LoginForm _loginForm = null;
        private MainForm _mainForm = null;
        private MsgForm _msgForm = null;
        private PreferenceForm _preferenceForm = null;
        public LoggerForm _loggerForm =  new LoggerForm();
        public SearchDeviceDialog _searchDeviceDialog;
        public CareMainForm1 _careMainForm;

        /// <summary>
        /// These locks guard only the lazy creation in loginFormUI, mainFormUI, msgFormUI and
        /// preferenceFormUI; the broadcast methods create forms without taking them.
        /// </summary>
        private object _loginFormLock = new object();
        private object _mainFormLock = new object();
        private object _msgFormLock = new object();
        private object _preferenceFormLock = new object();

        /// <summary>
        /// Private, so instances come only from getUIs.
        /// </summary>
        private UIController()
        {
            _loginForm = null;
            _mainForm = null;
            _msgForm = null;
            _preferenceForm = null;
        }
        public static UIController getUIs()
        {
		    // Holding the lock across the null check and the creation means threads calling getUIs
		    // at the same time all receive the same instance.
		    lock (_uiLock)
		    {
		        if( _ui == null)
		        {
		            _ui = new UIController();
		        }

                return _ui;
	        }
        }

        /// <summary>
        /// Pushes the device name to the main, message and preference forms, creating any that is
        /// still null so it already carries the name when shown; the login form is not touched.
        /// </summary>
        public void setDeviceName(string name)
        {
            if (_mainForm == null)
            {
                _mainForm = new MainForm();
                _mainForm.setDeviceName(name);
            }
            else
            {
                _mainForm.setDeviceName(name);
            }

            if (_msgForm == null)
            {
                _msgForm = new MsgForm();
                _msgForm.setDeviceName(name);
            }
            else
            {
                _msgForm.setDeviceName(name);
            }

            if (_preferenceForm == null)
            {
                _preferenceForm = new PreferenceForm();
                _preferenceForm.setDeviceName(name);
            }
            else
            {
                _preferenceForm.setDeviceName(name);
            }
        }

        /// <summary>
        /// Removes the device from the DeviceController watch list first, then clears the name from
        /// the same three forms as setDeviceName, creating any that is missing.
        /// </summary>
        public void unsetDeviceName(string name)
        {
            DeviceController.getInstance().removeWatchDevice(name);

            if (_mainForm == null)
            {
                _mainForm = new MainForm();
                _mainForm.unsetDeviceName(name);
            }
            else
            {
                _mainForm.unsetDeviceName(name);
            }

                        if (_msgForm == null)
            {
                _msgForm = new MsgForm();
                _msgForm.unsetDeviceName(name);
            }
            else
            {
                _msgForm.unsetDeviceName(name);
            }

                        if (_preferenceForm == null)
            {
                _preferenceForm = new PreferenceForm();
                _preferenceForm.unsetDeviceName(name);
            }
            else
            {
                _preferenceForm.unsetDeviceName(name);
            }
        }

        /// <summary>
        /// hideAll must run first because it also hides the main form; showing before it would
        /// leave nothing visible. Activate then brings the shown form to the front.
        /// </summary>
        public void backToMainForm()
        {
            getUIs().hideAll();
            getUIs().mainFormUI.refresh();
            getUIs().mainFormUI.Show();
            getUIs().mainFormUI.Activate();
        }

        /// <summary>
        /// Same sequence as backToMainForm, ending on the login form.
        /// </summary>
        public void backToLoginForm()
        {
            getUIs().hideAll();
            getUIs().loginFormUI.refresh();
            getUIs().loginFormUI.Show();
            getUIs().loginFormUI.Activate();
        }

        /// <summary>
        /// Records the location for getFormLocation and moves only those of the four switched forms
        /// that already exist; forms created later, and the select-device, logger, search and Care
        /// forms, are not moved here.
        /// </summary>
        public void setFormLocation(Point location)
        {
            formLocation = location;

            if (_loginForm != null)
            {
                _loginForm.Location = location;
            }
            if (_mainForm != null)
            {
                _mainForm.Location = location;
            }
            if (_msgForm != null)
            {
                _msgForm.Location = location;
            }
            if (_preferenceForm != null)
            {
                _preferenceForm.Location = location;
            }
        }

        public Point getFormLocation()
        {
            return formLocation;
        }

        /// <summary>
        /// Holds Point.Empty, that is (0, 0), until setFormLocation is first called.
        /// </summary>
        private Point _formLocation;
        private Point formLocation
        {
            get
            {
                return _formLocation;
            }
            set
            {
                _formLocation = value;
            }
        }

        /// <summary>
        /// Brings up the message form with its progressBar1 shown and linkLabel3 hidden, reaching
        /// those MsgForm fields directly.
        /// </summary>
        public void ShowStatsForm()
        {
            msgFormUI.refresh();
            msgFormUI.Show();
            msgFormUI.Activate();
            msgFormUI.progressBar1.Visible = true;
            msgFormUI.linkLabel3.Visible = false;
        }

        /// <summary>
        /// After this call all four forms exist and are hidden; a form created here is hidden
        /// straight away.
        /// </summary>
        public void hideAll()
        {
            if (_loginForm == null)
            {
                _loginForm = new LoginForm();
                _loginForm.Hide();
            }
            else
            {
                _loginForm.Hide();
            }
            if (_mainForm == null)
            {
                _mainForm = new MainForm();
                _mainForm.Hide();
            }
            else
            {
                _mainForm.Hide();
            }
            if (_msgForm == null)
            {
                _msgForm = new MsgForm();
                _msgForm.Hide();
            }
            else
            {
                _msgForm.Hide();
            }
            if (_preferenceForm == null)
            {
                _preferenceForm = new PreferenceForm();
                _preferenceForm.Hide();
            }
            else
            {
                _preferenceForm.Hide();
            }
        }

        /// <summary>
        /// Same create-if-missing pattern as hideAll, setting Enabled to true on each of the four
        /// forms.
        /// </summary>
        public void enableAll()
        {
            if (_loginForm == null)
            {
                _loginForm = new LoginForm();
                _loginForm.Enabled = true;
            }
            else
            {
                _loginForm.Enabled = true;
            }
            if (_mainForm == null)
            {
                _mainForm = new MainForm();
                _mainForm.Enabled = true;
            }
            else
            {
                _mainForm.Enabled = true;
            }
            if (_msgForm == null)
            {
                _msgForm = new MsgForm();
                _msgForm.Enabled = true;
            }
            else
            {
                _msgForm.Enabled = true;
            }
            if (_preferenceForm == null)
            {
                _preferenceForm = new PreferenceForm();
                _preferenceForm.Enabled = true;
            }
            else
            {
                _preferenceForm.Enabled = true;
            }
        }

        /// <summary>
        /// Mirror of enableAll, setting Enabled to false.
        /// </summary>
        public void disableAll()
        {
            if (_loginForm == null)
            {
                _loginForm = new LoginForm();
                _loginForm.Enabled = false;
            }
            else
            {
                _loginForm.Enabled = false;
            }
            if (_mainForm == null)
            {
                _mainForm = new MainForm();
                _mainForm.Enabled = false;
            }
            else
            {
                _mainForm.Enabled = false;
            }
            if (_msgForm == null)
            {
                _msgForm = new MsgForm();
                _msgForm.Enabled = false;
            }
            else
            {
                _msgForm.Enabled = false;
            }
            if (_preferenceForm == null)
            {
                _preferenceForm = new PreferenceForm();
                _preferenceForm.Enabled = false;
            }
            else
            {
                _preferenceForm.Enabled = false;
            }
        }

        /// <summary>
        /// Each call adds four more handlers rather than replacing any, so calling it twice on one
        /// control runs both sets on every mouse event. The leave handler restores the leave image
        /// only while the control is enabled, so a disabled picture box keeps the image it last
        /// showed.
        /// </summary>
        public void AddPicEvent(PictureBox btn, Bitmap enter, Bitmap leave, Bitmap down, Bitmap up)
        {
            btn.MouseEnter += (sender, e) =>
            {
                ((PictureBox)sender).BackgroundImage = enter;
            };

            btn.MouseLeave += (sender, e) =>
            {
                if (((PictureBox)sender).Enabled)
                    ((PictureBox)sender).BackgroundImage = leave;
            };

            btn.MouseDown += (sender, e) =>
            {
                ((PictureBox)sender).BackgroundImage = down;
            };

            btn.MouseUp += (sender, e) =>
            {
                ((PictureBox)sender).BackgroundImage = up;
            };
        }

        /// <summary>
        /// Same as AddPicEvent for a Button, except the leave image is set whether or not the
        /// button is enabled.
        /// </summary>
        public void AddBtnEvent(Button btn, Bitmap enter, Bitmap leave, Bitmap down, Bitmap up)
        {
            btn.MouseEnter += (sender, e) =>
            {
                ((Button)sender).BackgroundImage = enter;
            };

            btn.MouseLeave += (sender, e) =>
            {
                ((Button)sender).BackgroundImage = leave;
            };

            btn.MouseDown += (sender, e) =>
            {
                ((Button)sender).BackgroundImage = down;
            };

            btn.MouseUp += (sender, e) =>
            {
                ((Button)sender).BackgroundImage = up;
            };
        }

        /// <summary>
        /// Creates the form on first read under its own lock and returns that same form afterwards;
        /// the private setter has an empty body, so assigning through it changes nothing.
        /// </summary>
        public LoginForm loginFormUI
        {
            get
            {
                lock (_loginFormLock)
                {
                    if (_loginForm == null)
                    {
                        _loginForm = new LoginForm();
                    }
                    return _loginForm;
                }
            }

            private set { }
        }

        public MainForm mainFormUI
        {
            get
            {
                lock (_mainFormLock)
                {
                    if (_mainForm == null)
                    {
                        _mainForm = new MainForm();
                    }
                    return _mainForm;
                }
            }

            private set { }
        }

        public MsgForm msgFormUI
        {
            get
            {
                lock (_msgFormLock)
                {
                    if (_msgForm == null)
                    {
                        _msgForm = new MsgForm();
                    }
                    return _msgForm;
                }
            }

            private set { }
        }

        public PreferenceForm preferenceFormUI
        {
            get
            {
                lock (_preferenceFormLock)
                {
                    if (_preferenceForm == null)
                    {
                        _preferenceForm = new PreferenceForm();
                    }
                    return _preferenceForm;
                }
            }

            private set { }
        }

        /// <summary>
        /// Shows a modal OK box owned by lockTarget, which blocks input to that window until the
        /// box is closed.
        /// </summary>
        public void showMessage( IWin32Window lockTarget, string content, string title )
        {
            MessageBox.Show( lockTarget, content, title );
        }

        public void showInfoMessage(Form lockTarget, string content, string title )
        {
            MessageBox.Show(lockTarget, content, title, MessageBoxButtons.OK, MessageBoxIcon.Information );
        }

        /// <summary>
        /// Places the dialog at the parent's position moved right by half its width, e.g. a parent
        /// at X 100 with width 400 gives X 300 and the same Y. Returns 1 only for DialogResult.Yes
        /// and 0 for every other result, including closing the dialog.
        /// </summary>
        public int showCustomMessage(BaseForm lockTarget, string content, string customBtn, string title)
        {
            Point parrentLoc = lockTarget.Location;
            parrentLoc.X += lockTarget.Width/2;
            CustomInfoDialog dlg = new CustomInfoDialog(content, customBtn, title)
            {
                StartPosition = FormStartPosition.CenterParent,
                Location = parrentLoc
            };
            // A form shown with ShowDialog is not disposed when it closes, so Dispose is called
            // once the result has been read.
            DialogResult result = dlg.ShowDialog();
            dlg.Dispose();

            if (result == DialogResult.Yes)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps Yes to 1 and No to 0; any other result is logged as an error and returns -1.
        /// </summary>
        public int showConfirmMessage(IWin32Window lockTarget, string content, string title)
        {
            DialogResult result = MessageBox.Show(lockTarget, content, title, MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                return 1;
            }
            else if (result == DialogResult.No)
            {
                return 0;
            }
            Log.logger.error("Unexpected selection");
            return -1;
        }
    }
}
