/*
 * Modal dialog that collects the user name, masked password and domain that the installer checks
 * and stores. The installer reads the public text boxes after ShowDialog returns. The buttons
 * carry the OK and Cancel dialog results, which end ShowDialog. Their Click handlers only hide the
 * form, so it can be shown again with its fields intact.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Principal;

namespace AMInst
{
	/// <summary>
	/// Zusammenfassung für LoginForm.
	/// </summary>
	public class LoginForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Public so the installer can read the entries after the dialog closes; the same applies
		/// to tbPassword and tbDomain.
		/// </summary>
		public System.Windows.Forms.TextBox tbUser;
		private System.Windows.Forms.Label label3;
		public System.Windows.Forms.TextBox tbPassword;
		public System.Windows.Forms.TextBox tbDomain;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btOK;
		private System.Windows.Forms.Button btCancel;
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public LoginForm()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();
		}

		/// <summary>
		/// Nicht verwendete Ressourcen bereinigen
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Releases the designer container only when called from Dispose rather than the
			// finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			groupBox1 = new System.Windows.Forms.GroupBox();
			tbDomain = new System.Windows.Forms.TextBox();
			label4 = new System.Windows.Forms.Label();
			tbPassword = new System.Windows.Forms.TextBox();
			label3 = new System.Windows.Forms.Label();
			tbUser = new System.Windows.Forms.TextBox();
			label2 = new System.Windows.Forms.Label();
			label1 = new System.Windows.Forms.Label();
			btOK = new System.Windows.Forms.Button();
			btCancel = new System.Windows.Forms.Button();
			groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			groupBox1.Controls.Add(tbDomain);
			groupBox1.Controls.Add(label4);
			groupBox1.Controls.Add(tbPassword);
			groupBox1.Controls.Add(label3);
			groupBox1.Controls.Add(tbUser);
			groupBox1.Controls.Add(label2);
			groupBox1.Location = new System.Drawing.Point(16, 64);
			groupBox1.Name = "groupBox1";
			groupBox1.Size = new System.Drawing.Size(240, 184);
			groupBox1.TabIndex = 0;
			groupBox1.TabStop = false;
			// 
			// tbDomain
			// 
			tbDomain.Location = new System.Drawing.Point(8, 152);
			tbDomain.Name = "tbDomain";
			tbDomain.Size = new System.Drawing.Size(224, 20);
			tbDomain.TabIndex = 5;
			tbDomain.Text = "";
			// 
			// label4
			// 
			label4.Location = new System.Drawing.Point(8, 128);
			label4.Name = "label4";
			label4.TabIndex = 4;
			label4.Text = "Domain";
			// 
			// tbPassword
			// 
			tbPassword.Location = new System.Drawing.Point(8, 96);
			tbPassword.Name = "tbPassword";
			tbPassword.PasswordChar = '*';
			tbPassword.Size = new System.Drawing.Size(224, 20);
			tbPassword.TabIndex = 3;
			tbPassword.Text = "";
			// 
			// label3
			// 
			label3.Location = new System.Drawing.Point(8, 72);
			label3.Name = "label3";
			label3.TabIndex = 2;
			label3.Text = "Password";
			// 
			// tbUser
			// 
			tbUser.Location = new System.Drawing.Point(8, 40);
			tbUser.Name = "tbUser";
			tbUser.Size = new System.Drawing.Size(224, 20);
			tbUser.TabIndex = 1;
			tbUser.Text = "";
			// 
			// label2
			// 
			label2.Location = new System.Drawing.Point(8, 16);
			label2.Name = "label2";
			label2.TabIndex = 0;
			label2.Text = "Username";
			// 
			// label1
			// 
			label1.Location = new System.Drawing.Point(16, 16);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(240, 40);
			label1.TabIndex = 1;
			label1.Text = "Select the user in which context AutoMerge should be run. Ensure that this user is a CRM user.";
			// 
			// btOK
			// 
			btOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			btOK.Location = new System.Drawing.Point(176, 256);
			btOK.Name = "btOK";
			btOK.TabIndex = 2;
			btOK.Text = "OK";
			btOK.Click += new System.EventHandler(this.btOK_Click);
			// 
			// btCancel
			// 
			btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btCancel.Location = new System.Drawing.Point(16, 256);
			btCancel.Name = "btCancel";
			btCancel.TabIndex = 6;
			btCancel.Text = "Cancel";
			btCancel.Click += new System.EventHandler(this.btCancel_Click);
			// 
			// LoginForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(172)), ((System.Byte)(192)), ((System.Byte)(233)));
			this.ClientSize = new System.Drawing.Size(266, 287);
			this.ControlBox = false;
			this.Controls.Add(btOK);
			this.Controls.Add(label1);
			this.Controls.Add(groupBox1);
			this.Controls.Add(btCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "LoginForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Login";
			this.TopMost = true;
			groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The button's DialogResult already ends ShowDialog; hiding rather than closing keeps the
		/// instance reusable for the retry loop.
		/// </summary>
		private void btOK_Click(object sender, System.EventArgs e)
		{			
			this.Hide();
		}

		private void btCancel_Click(object sender, System.EventArgs e)
		{	
			this.Hide();
		}			
	}
}
