using System.Drawing;
using System.Windows.Forms;

namespace FastImageSelector
{
    partial class FastImageSelectorWindow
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
            panelImagesWidget = new Panel();
            panelLineIndex = new Panel();
            buttonCancel = new Button();
            panelImageList = new Panel();
            scrollBarImages = new VScrollBar();
            panelImagesWidget.SuspendLayout();
            SuspendLayout();
            // 
            // panelImagesWidget
            // 
            panelImagesWidget.Controls.Add(panelImageList);
            panelImagesWidget.Controls.Add(panelLineIndex);
            panelImagesWidget.Controls.Add(buttonCancel);
            panelImagesWidget.Controls.Add(scrollBarImages);
            panelImagesWidget.Dock = DockStyle.Fill;
            panelImagesWidget.Location = new Point(0, 0);
            panelImagesWidget.Margin = new Padding(6);
            panelImagesWidget.Name = "panelImagesWidget";
            panelImagesWidget.Size = new Size(1690, 950);
            panelImagesWidget.TabIndex = 0;
            // 
            // panelLineIndex
            // 
            panelLineIndex.BackColor = Color.FromArgb(64, 64, 64);
            panelLineIndex.Dock = DockStyle.Left;
            panelLineIndex.ForeColor = Color.White;
            panelLineIndex.Location = new Point(0, 0);
            panelLineIndex.Margin = new Padding(6);
            panelLineIndex.Name = "panelLineIndex";
            panelLineIndex.Size = new Size(68, 950);
            panelLineIndex.TabIndex = 3;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(-200, -192);
            buttonCancel.Margin = new Padding(6);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(152, 44);
            buttonCancel.TabIndex = 0;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // panelImageList
            // 
            panelImageList.BackColor = Color.FromArgb(32, 32, 32);
            panelImageList.Dock = DockStyle.Fill;
            panelImageList.Location = new Point(0, 0);
            panelImageList.Margin = new Padding(6);
            panelImageList.Name = "panelImageList";
            panelImageList.Size = new Size(1673, 950);
            panelImageList.TabIndex = 2;
            panelImageList.Resize += panelImageList_Resize;
            // 
            // scrollBarImages
            // 
            scrollBarImages.Dock = DockStyle.Right;
            scrollBarImages.LargeChange = 5;
            scrollBarImages.Location = new Point(1673, 0);
            scrollBarImages.Maximum = 60000;
            scrollBarImages.Name = "scrollBarImages";
            scrollBarImages.Size = new Size(17, 950);
            scrollBarImages.TabIndex = 1;
            scrollBarImages.ValueChanged += scrollBarImages_ValueChanged;
            // 
            // FastImageSelectorWindow
            // 
            AutoScaleDimensions = new SizeF(12F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(1690, 950);
            Controls.Add(panelImagesWidget);
            Margin = new Padding(6);
            MinimizeBox = false;
            Name = "FastImageSelectorWindow";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Icon Picker 4.0. [ESC — Cancel]";
            FormClosing += FastImageSelectorWindow_FormClosing;
            panelImagesWidget.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.VScrollBar scrollBarImages;
        private System.Windows.Forms.Panel panelImageList;
        private System.Windows.Forms.Panel panelImagesWidget;
        private System.Windows.Forms.Panel panelLineIndex;
    }
}
