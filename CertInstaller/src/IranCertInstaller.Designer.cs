namespace CertInstaller;

partial class IranCertInstaller
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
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

    private void InitializeComponent()
    {
        clbCurrent = new AdvancedCheckedListBox();
        btnApply = new Button();
        btnOK = new Button();
        btnCancel = new Button();
        btnSelAll = new Button();
        clbLocal = new CheckedListBox();
        lblLocalMachine = new Label();
        lblCurrentUser = new Label();
        lblRightClickHint = new Label();
        SuspendLayout();
        // 
        // clbCurrent
        // 
        clbCurrent.FormattingEnabled = true;
        clbCurrent.Location = new Point(5, 23);
        clbCurrent.Name = "clbCurrent";
        clbCurrent.Size = new Size(377, 508);
        clbCurrent.TabIndex = 0;
        clbCurrent.ItemCheck += clbCurrent_ItemCheck;
        clbCurrent.SelectedValueChanged += checkedListBox_SelectedValueChanged;
        clbCurrent.MouseDown += checkedListBox_MouseDown;
        // 
        // btnApply
        // 
        btnApply.Enabled = false;
        btnApply.Location = new Point(602, 544);
        btnApply.Name = "btnApply";
        btnApply.Size = new Size(75, 23);
        btnApply.TabIndex = 1;
        btnApply.Text = "Apply";
        btnApply.UseVisualStyleBackColor = true;
        btnApply.Click += btnApply_Click;
        // 
        // btnOK
        // 
        btnOK.Location = new Point(683, 544);
        btnOK.Name = "btnOK";
        btnOK.Size = new Size(75, 23);
        btnOK.TabIndex = 2;
        btnOK.Text = "OK";
        btnOK.UseVisualStyleBackColor = true;
        btnOK.Click += btnOK_Click;
        // 
        // btnCancel
        // 
        btnCancel.Location = new Point(521, 544);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(75, 23);
        btnCancel.TabIndex = 3;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Click += btnCancel_Click;
        // 
        // btnSelAll
        // 
        btnSelAll.Location = new Point(440, 544);
        btnSelAll.Name = "btnSelAll";
        btnSelAll.Size = new Size(75, 23);
        btnSelAll.TabIndex = 4;
        btnSelAll.Text = "Select All";
        btnSelAll.UseVisualStyleBackColor = true;
        btnSelAll.Click += btnSelAll_Click;
        // 
        // clbLocal
        // 
        clbLocal.FormattingEnabled = true;
        clbLocal.Location = new Point(388, 23);
        clbLocal.Name = "clbLocal";
        clbLocal.Size = new Size(377, 508);
        clbLocal.TabIndex = 5;
        clbLocal.SelectedIndexChanged += checkedListBox_SelectedValueChanged;
        clbLocal.MouseDown += checkedListBox_MouseDown;
        // 
        // lblLocalMachine
        // 
        lblLocalMachine.AutoSize = true;
        lblLocalMachine.Location = new Point(397, 5);
        lblLocalMachine.Name = "lblLocalMachine";
        lblLocalMachine.Size = new Size(152, 15);
        lblLocalMachine.TabIndex = 6;
        lblLocalMachine.Text = "Local Machine Certificates :";
        // 
        // lblCurrentUser
        // 
        lblCurrentUser.AutoSize = true;
        lblCurrentUser.Location = new Point(12, 5);
        lblCurrentUser.Name = "lblCurrentUser";
        lblCurrentUser.Size = new Size(141, 15);
        lblCurrentUser.TabIndex = 7;
        lblCurrentUser.Text = "Current User Certificates :";
        // 
        // lblRightClickHint
        // 
        lblRightClickHint.AutoSize = true;
        lblRightClickHint.Enabled = false;
        lblRightClickHint.Location = new Point(5, 534);
        lblRightClickHint.Name = "lblRightClickHint";
        lblRightClickHint.Size = new Size(195, 15);
        lblRightClickHint.TabIndex = 8;
        lblRightClickHint.Text = "Please right click to show certificate";
        // 
        // IranCertInstaller
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(770, 575);
        Controls.Add(lblRightClickHint);
        Controls.Add(lblCurrentUser);
        Controls.Add(lblLocalMachine);
        Controls.Add(clbLocal);
        Controls.Add(btnSelAll);
        Controls.Add(btnCancel);
        Controls.Add(btnOK);
        Controls.Add(btnApply);
        Controls.Add(clbCurrent);
        FormBorderStyle = FormBorderStyle.Fixed3D;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "IranCertInstaller";
        Text = "Iran Certificates Installer";
        Load += IranCertInstaller_Load;
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private AdvancedCheckedListBox clbCurrent;
    private Button btnApply;
    private Button btnOK;
    private Button btnCancel;
    private Button btnSelAll;
    private CheckedListBox clbLocal;
    private Label lblLocalMachine;
    private Label lblCurrentUser;
    private Label lblRightClickHint;
}
