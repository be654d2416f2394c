/*
 * Dialog that asks for a new scheme name and whether to copy the current scheme. The OK handler
 * checks the name against the existing schemes before closing with OK, and the caller then reads
 * NewName and NeedCopy.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace City.Common.Bms
{
  public class FormNewScheme : Form
  {
    private System.ComponentModel.IContainer components = null;
    private Label label1;
    private TextBox textBoxName;
    private CheckBox checkBoxCopy;
    private Button iOK;
    private Button iCancel;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.label1 = new System.Windows.Forms.Label();
      this.textBoxName = new System.Windows.Forms.TextBox();
      this.checkBoxCopy = new System.Windows.Forms.CheckBox();
      this.iOK = new System.Windows.Forms.Button();
      this.iCancel = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 15);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(65, 12);
      this.label1.TabIndex = 0;
      this.label1.Text = "方案名称：";
      // 
      // textBoxName
      // 
      this.textBoxName.Location = new System.Drawing.Point(91, 12);
      this.textBoxName.Name = "textBoxName";
      this.textBoxName.Size = new System.Drawing.Size(201, 21);
      this.textBoxName.TabIndex = 1;
      // 
      // checkBoxCopy
      // 
      this.checkBoxCopy.AutoSize = true;
      this.checkBoxCopy.Checked = true;
      this.checkBoxCopy.CheckState = System.Windows.Forms.CheckState.Checked;
      this.checkBoxCopy.Location = new System.Drawing.Point(91, 39);
      this.checkBoxCopy.Name = "checkBoxCopy";
      this.checkBoxCopy.Size = new System.Drawing.Size(108, 16);
      this.checkBoxCopy.TabIndex = 2;
      this.checkBoxCopy.Text = "从当前方案复制";
      this.checkBoxCopy.UseVisualStyleBackColor = true;
      // 
      // iOK
      // 
      this.iOK.Location = new System.Drawing.Point(136, 75);
      this.iOK.Name = "iOK";
      this.iOK.Size = new System.Drawing.Size(75, 23);
      this.iOK.TabIndex = 3;
      this.iOK.Text = "确定";
      this.iOK.UseVisualStyleBackColor = true;
      this.iOK.Click += new System.EventHandler(this.iOK_Click);
      // 
      // iCancel
      // 
      this.iCancel.DialogResult = DialogResult.Cancel;
      this.iCancel.Location = new System.Drawing.Point(217, 75);
      this.iCancel.Name = "iCancel";
      this.iCancel.Size = new System.Drawing.Size(75, 23);
      this.iCancel.TabIndex = 3;
      this.iCancel.Text = "取消";
      this.iCancel.UseVisualStyleBackColor = true;
      // 
      // FormNewScheme
      // 
      this.AcceptButton = this.iOK;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.iCancel;
      this.ClientSize = new System.Drawing.Size(304, 112);
      this.Controls.Add(this.iCancel);
      this.Controls.Add(this.iOK);
      this.Controls.Add(this.checkBoxCopy);
      this.Controls.Add(this.textBoxName);
      this.Controls.Add(this.label1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "FormNewScheme";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "新建配置方案";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    public FormNewScheme()
    {
      InitializeComponent();
    }

    public string NewName
    {
      get
      {
        return textBoxName.Text;
      }
    }

    public bool NeedCopy
    {
      get
      {
        return checkBoxCopy.Checked;
      }
    }

    private void iOK_Click(object sender, EventArgs e)
    {
      // The trimmed text is written back to the box, so NewName later returns it; an empty result
      // leaves the dialog open without a message.
      textBoxName.Text = textBoxName.Text.Trim();
      if (string.IsNullOrEmpty(textBoxName.Text)) return;
      string[] names = Config.GetSchemeNames(Config.ConfigFilePath);
      foreach (string name in names)
      {
        // The comparison ignores case, so "Main" clashes with an existing "main".
        if (string.Compare(textBoxName.Text, name, true) == 0)
        {
          MessageBox.Show("该方案名称已存在。");
          return;
        }
      }
      DialogResult = DialogResult.OK;
    }
  }
}
