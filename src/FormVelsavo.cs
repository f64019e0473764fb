/*
 * Builds a small window for typing a token and a tray icon named after the current company. On the
 * first show it starts the socket thread with this form. Tokens from the button or from other
 * callers go through SetTokenGPO into memory and the store, and other threads refresh the tray
 * through UpdateTray.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Velsavo.Lib.DB;
using Velsavo.Lib.Entity;
using Velsavo.Lib.Log;

namespace Velsavo
{
    public class FormVelsavo : Form
    {
        /// <summary>
        /// When true the window is never shown, though its handle is still created.
        /// </summary>
        public bool background = false;
        public NotifyIcon tray = new NotifyIcon();
        private TextBox textToken = new TextBox();
        private Button buttonSalvar = new Button();

        public FormVelsavo()
        {
            Text = "Velsavo";
            ClientSize = new Size(284, 75);
            textToken.SetBounds(12, 12, 260, 20);
            buttonSalvar.SetBounds(197, 40, 75, 23);
            buttonSalvar.Text = "Salvar";
            buttonSalvar.Click += (_, e) => Salvar();
            Controls.Add(textToken);
            Controls.Add(buttonSalvar);

            tray.Icon = SystemIcons.Application;
            tray.Text = "Velsavo";
            tray.Visible = true;
            UpdateTray();
        }

        public void SetTokenGPO(string token)
        {
            VelsavoDB.token = token;
            VelsavoDB.Write("token", token);
            LogUtil.Info("Token salvo");
        }

        private void Salvar()
        {
            if (string.IsNullOrEmpty(textToken.Text))
            {
                MessageBox.Show("Informe o token", "Atenção", MessageBoxButtons.OK);
                return;
            }
            SetTokenGPO(textToken.Text);
        }

        public void UpdateTray()
        {
            if (InvokeRequired)
            {
                // A call from the socket thread is passed to the UI thread, and the caller waits
                // until the tray is updated. With no company the tray text stays as the
                // constructor set it.
                Invoke(new Action(UpdateTray));
            }
            else if (Empresa.current != null)
            {
                tray.Text = Empresa.current.nome;
            }
        }

        // Application.Run shows the form: by then Main has set background and the token.
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                // The handle must exist before the thread starts, so that Invoke from that thread
                // can reach this form. This branch runs only on the first call.
                CreateHandle();
                new Thread(() => ProgramWS.RunWebSocket(this)) { IsBackground = true }.Start();
            }
            base.SetVisibleCore(value && !background);
        }
    }
}
