/*
 * Presents the one tester window that the rest of the program drives. Callers use public setters
 * for the instruction banner, the two buttons, the selection list, a timestamped log, an info
 * line, a picture and a pass/fail panel. Operator actions come back through four events. The
 * window is created lazily by Inst under a lock, and Init titles and shows it. Buttons and the
 * list stay hidden until they get non-empty texts or items.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EOLTester.Properties;

namespace EOLTester
{
    public partial class GUI : Form
    {
        #region Variables

        /// <summary>
        /// Guards creation in Inst so that concurrent first callers end up sharing one window.
        /// </summary>
        private static readonly object singletonLockObj = new object();
        private static GUI singletonObj;

        /// <summary>
        /// Both button events are raised from the click handlers with the original click arguments.
        /// </summary>
        public event EventHandler LeftButtonPressed;
        public event EventHandler RightButtonPressed;
        /// <summary>
        /// Raised from FormClosing, not from a button, with the FormClosingEventArgs passed on as
        /// its EventArgs.
        /// </summary>
        public event EventHandler ExitButtonPressed;
        public event EventHandler<string> ComboBoxItemSelected;
        #endregion

        /// <summary>
        /// Private, so Inst is the only way to get a window; the logo set here stays until
        /// ShowPicture replaces it.
        /// </summary>
        private GUI()
        {
            InitializeComponent();
            pictureBox.Image = Resources.logo_team;
        }

        public static GUI Inst
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new GUI();
                    }
                    return singletonObj;
                }
            }
        }

        #region Public methods

        public void Init(bool isBetaPhase, string swVersion)
        {
            // Example: version "1.2" in beta phase gives the title "EOL tester 1.2 BETA".
            Text = "EOL tester " + swVersion + (isBetaPhase ? " BETA" : "");
            Show();
        }

        public void ShowInstruction(string text, bool ack = true)
        {
            labelInstruction.Text = text;
            // With ack true, the default, the banner turns gold; with false it goes back to the
            // system control color.
            labelInstruction.BackColor = ack ? Color.Gold : SystemColors.Control;
        }

        public void SetButtonTexts(string left, string right)
        {
            buttonLeft.Text = left;
            // An empty text hides its button, so SetButtonTexts("OK", "") shows only the left one;
            // a hidden button keeps its Enabled state.
            buttonLeft.Visible = left != "";
            buttonRight.Text = right;
            buttonRight.Visible = right != "";
        }

        public void SetLeftButtonEnabled(bool enabled)
        {
            buttonLeft.Enabled = enabled;
        }

        public void SetRightButtonEnabled(bool enabled)
        {
            buttonRight.Enabled = enabled;
        }

        public void SetComboBoxItems(string[] items)
        {
            comboBox.Items.Clear();
            comboBox.Items.AddRange(items);
            // An empty array clears the list and hides it.
            comboBox.Visible = items.Length != 0;
        }

        public void Log(string text)
        {
            listBoxLog.Items.Add(DateTime.Now.ToLongTimeString() + " " + text);
            // Moving the top index to the last item keeps the newest entry in view; this class
            // never removes entries.
            listBoxLog.TopIndex = listBoxLog.Items.Count - 1;
        }

        public void UpdateInfos()
        {
            RDB rdb = RDB.Inst;
            // Reads RDB.Inst at call time, so the line shows values only as of the last call.
            labelInfo.Text = $"Tesztelő: {rdb.User} | Eszköz: {rdb.CandidateType} | Szoftver: {rdb.SwVersion} | Git: {rdb.GitVersion} | AD2: {rdb.AD2Version} | PC: {rdb.PcName}";
        }

        public void ShowPicture(Bitmap picture)
        {
            pictureBox.Image = picture;
        }

        public void ShowEvalResult(RDB.CandidateResultClass result)
        {
            labelResult.BackColor = result.Error == null ? Color.LimeGreen : Color.Red;
            // Built by reflection: first the pass text if Error is null, else the failure text
            // plus the error message. Then one "Name: value" line for each public property except
            // Error, in GetProperties order, e.g. "Voltage: 3.3".
            labelResult.Text = (result.Error == null ? "MEGFELELT" : "HIBÁS: " + result.Error.Message) + Environment.NewLine + string.Join(Environment.NewLine,
                typeof(RDB.CandidateResultClass).GetProperties().Where(pi => pi.Name != "Error").Select(pi => pi.Name + ": " + pi.GetValue(result)));
            labelResult.Visible = true;
        }

        public void StopShowEvalResult()
        {
            // Only hides the panel; its text and color stay until the next ShowEvalResult.
            labelResult.Visible = false;
        }
        #endregion

        #region Event handlers

        private void buttonLeft_Click(object sender, EventArgs e)
        {
            LeftButtonPressed?.Invoke(this, e);
        }

        private void buttonRight_Click(object sender, EventArgs e)
        {
            RightButtonPressed?.Invoke(this, e);
        }

        private void comboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // SelectionChangeCommitted fires on a user choice, not when code sets the selection,
            // so SetComboBoxItems raises nothing.
            ComboBoxItemSelected?.Invoke(this, comboBox.SelectedItem.ToString());
        }

        private void GUI_FormClosing(object sender, FormClosingEventArgs e)
        {
            ExitButtonPressed?.Invoke(this, e);
        }
        #endregion
    }
}
