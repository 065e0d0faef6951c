using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace OSDUtility
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.m_timer_OSDFade = new System.Windows.Forms.Timer(this.components);
            this.m_pictureBox_OSDDisplay = new System.Windows.Forms.PictureBox();
            this.m_timer_ExitProgram = new System.Windows.Forms.Timer(this.components);
            this.m_timerCheckLocation = new System.Windows.Forms.Timer(this.components);
            this.m_timer_AdvancedControl = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.m_pictureBox_OSDDisplay)).BeginInit();
            this.SuspendLayout();
            // 
            // m_timer_OSDFade
            // 
            this.m_timer_OSDFade.Interval = 50;
            this.m_timer_OSDFade.Tick += new System.EventHandler(this.m_timer_OSDFade_Tick);
            // 
            // m_pictureBox_OSDDisplay
            // 
            this.m_pictureBox_OSDDisplay.Location = new System.Drawing.Point(0, 0);
            this.m_pictureBox_OSDDisplay.Name = "m_pictureBox_OSDDisplay";
            this.m_pictureBox_OSDDisplay.Size = new System.Drawing.Size(310, 64);
            this.m_pictureBox_OSDDisplay.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.m_pictureBox_OSDDisplay.TabIndex = 0;
            this.m_pictureBox_OSDDisplay.TabStop = false;
            this.m_pictureBox_OSDDisplay.Paint += new System.Windows.Forms.PaintEventHandler(this.m_pictureBox_OSDDisplay_Paint);
            // 
            // m_timer_ExitProgram
            // 
            this.m_timer_ExitProgram.Enabled = true;
            this.m_timer_ExitProgram.Interval = 500;
            this.m_timer_ExitProgram.Tick += new System.EventHandler(this.m_timer_ExitProgram_Tick);
            // 
            // m_timerCheckLocation
            // 
            this.m_timerCheckLocation.Enabled = true;
            this.m_timerCheckLocation.Interval = 10;
            this.m_timerCheckLocation.Tick += new System.EventHandler(this.m_timerCheckLocation_Tick);
            // 
            // m_timer_AdvancedControl
            // 
            this.m_timer_AdvancedControl.Interval = 10;
            this.m_timer_AdvancedControl.Tick += new System.EventHandler(this.m_timer_AdvancedControl_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(310, 64);
            this.Controls.Add(this.m_pictureBox_OSDDisplay);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "MainForm";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.Black;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.m_pictureBox_OSDDisplay)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion Windows Form Designer generated code

        private System.Windows.Forms.Timer m_timer_OSDFade;

        private PictureBox m_pictureBox_OSDDisplay;
        private System.Windows.Forms.Timer m_timer_ExitProgram;
        private System.Windows.Forms.Timer m_timerCheckLocation;
        private System.Windows.Forms.Timer m_timer_AdvancedControl;
    }
}
