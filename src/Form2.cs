/*
 * Builds a fixed-size dialog whose only behaviour is closing itself. The constructor lays out an
 * image, three text labels inside a panel and an Ok button, and the button's Click handler calls
 * Close.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SoldaVik.Properties;

namespace SoldaVik
{
    public class Form2 : Form
    {
        public Form2()
        {
            InitializeComponent();
        }

        private void BUTTON_OK_BUTTON_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #region Designer

        private PictureBox pictureBox1;
        private Button BUTTON_OK_BUTTON;

        private System.ComponentModel.IContainer components = null;

        private Panel panel1;
        private Label label3;
        private Label label2;
        private Label label1;

        protected override void Dispose(bool disposing)
        {
            // components is never assigned by InitializeComponent, so this branch does nothing
            // until a container-backed component is added.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            BUTTON_OK_BUTTON = new Button();
            panel1 = new Panel();
            label3 = new Label();
            label2 = new Label();
            label1 = new Label();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // pictureBox1
            // 
            pictureBox1.BackgroundImage = Resources.briladex_browser_about_screen;
            pictureBox1.Location = new Point(12, 12);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(368, 242);
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            // 
            // BUTTON_OK_BUTTON
            // 
            BUTTON_OK_BUTTON.BackColor = SystemColors.ActiveCaption;
            BUTTON_OK_BUTTON.Location = new Point(305, 269);
            BUTTON_OK_BUTTON.Name = "BUTTON_OK_BUTTON";
            BUTTON_OK_BUTTON.Size = new Size(75, 23);
            BUTTON_OK_BUTTON.TabIndex = 1;
            BUTTON_OK_BUTTON.Text = "Ok";
            BUTTON_OK_BUTTON.UseVisualStyleBackColor = false;
            BUTTON_OK_BUTTON.Click += BUTTON_OK_BUTTON_Click;
            // 
            // panel1
            // 
            panel1.Controls.Add(label3);
            panel1.Controls.Add(label2);
            panel1.Controls.Add(label1);
            panel1.Location = new Point(24, 298);
            panel1.Name = "panel1";
            panel1.Size = new Size(356, 100);
            panel1.TabIndex = 2;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(18, 66);
            label3.Name = "label3";
            label3.Size = new Size(248, 15);
            label3.TabIndex = 2;
            label3.Text = "Licence              Only for Non Commercial Use";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(16, 41);
            label2.Name = "label2";
            label2.Size = new Size(193, 15);
            label2.TabIndex = 1;
            label2.Text = "Publish Date        November-1-2025";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(16, 17);
            label1.Name = "label1";
            label1.Size = new Size(111, 15);
            label1.TabIndex = 0;
            label1.Text = "Version                 1.3";
            // 
            // Form2
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(404, 410);
            Controls.Add(panel1);
            Controls.Add(BUTTON_OK_BUTTON);
            Controls.Add(pictureBox1);
            Name = "Form2";
            Text = "About Briladex AI Browser by Jordan Vale";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
