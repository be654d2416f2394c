/*
 * Dialog for picking one of three tile layers by radio button. OK maps the checked button to
 * TileType, resets CoordType to Original and closes with OK. LayerUrl then turns TileType into a
 * service URL. Cancel closes through both its DialogResult and its click handler.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace City.Common.Bms
{
  public class FormShowLayerUI : Form
  {
    #region 属性
    /// <summary>
    /// Keeps this initializer until OK is pressed, while the vector button starts checked, so
    /// before OK the field and the visible selection can differ.
    /// </summary>
    public TileType TileType = TileType.GoogleSatellite;
    public CoordType CoordType = CoordType.Original;
    #endregion

    #region 构造析函数
    public FormShowLayerUI()
    {
      InitializeComponent();
    }

    private void FormShowLayerUI_Load(object sender, EventArgs e)
    {

    }
    #endregion

    #region 按钮函数
    private void okButton_Click(object sender, EventArgs e)
    {
      if (this.satelliteImageRadioButton.Checked)
      {
        this.TileType = TileType.GoogleSatellite;
      }
      else if (this.vectorMapRadioButton.Checked)
      {
        this.TileType = TileType.GoogleVector;
      }
      else if (this.roadNameRadioButton.Checked)
      {
        this.TileType = TileType.GoogleRoadName;
      }
      else return;
      // Reached only when one of the three buttons is checked; otherwise the earlier return leaves
      // the dialog open and TileType unchanged.
      this.CoordType = CoordType.Original;
      this.DialogResult = DialogResult.OK;
    }

    private void cancelButton_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.Cancel;
    }
    #endregion

    public string LayerUrl
    {
      get
      {
        string url = "";
        // This dialog only sets the three Google types, but the Baidu cases also resolve a
        // TileType a caller assigns directly; any other value gives null rather than an empty
        // string.
        switch (this.TileType)
        {
          case TileType.GoogleVector:
            url = GoogleMeta.VectorUrl;
            break;
          case TileType.GoogleSatellite:
            url = GoogleMeta.SatelliteUrl;
            break;
          case TileType.GoogleRoadName:
            url = GoogleMeta.RoadNameUrl;
            break;
          case TileType.BaiduVector:
            url = BaiduMeta.VectorUrl;
            break;
          case TileType.BaiduSatellite:
            url = BaiduMeta.SatelliteUrl;
            break;
          case TileType.BaiduRoadName:
            url = BaiduMeta.RoadNameUrl;
            break;
          default:
            return null;
        }
        return url;
      }
    }

    #region 自动生成代码区域

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormShowLayerUI));
      this.roadNameRadioButton = new System.Windows.Forms.RadioButton();
      this.vectorMapRadioButton = new System.Windows.Forms.RadioButton();
      this.satelliteImageRadioButton = new System.Windows.Forms.RadioButton();
      this.okButton = new System.Windows.Forms.Button();
      this.cancelButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // roadNameRadioButton
      // 
      this.roadNameRadioButton.AutoSize = true;
      this.roadNameRadioButton.Location = new System.Drawing.Point(12, 56);
      this.roadNameRadioButton.Name = "roadNameRadioButton";
      this.roadNameRadioButton.Size = new System.Drawing.Size(137, 16);
      this.roadNameRadioButton.TabIndex = 2;
      this.roadNameRadioButton.Text = "Google Map 地名道路";
      this.roadNameRadioButton.UseVisualStyleBackColor = true;
      // 
      // vectorMapRadioButton
      // 
      this.vectorMapRadioButton.AutoSize = true;
      this.vectorMapRadioButton.Checked = true;
      this.vectorMapRadioButton.Location = new System.Drawing.Point(12, 12);
      this.vectorMapRadioButton.Name = "vectorMapRadioButton";
      this.vectorMapRadioButton.Size = new System.Drawing.Size(137, 16);
      this.vectorMapRadioButton.TabIndex = 0;
      this.vectorMapRadioButton.TabStop = true;
      this.vectorMapRadioButton.Text = "Google Map 矢量地图";
      this.vectorMapRadioButton.UseVisualStyleBackColor = true;
      // 
      // satelliteImageRadioButton
      // 
      this.satelliteImageRadioButton.AutoSize = true;
      this.satelliteImageRadioButton.Location = new System.Drawing.Point(12, 34);
      this.satelliteImageRadioButton.Name = "satelliteImageRadioButton";
      this.satelliteImageRadioButton.Size = new System.Drawing.Size(137, 16);
      this.satelliteImageRadioButton.TabIndex = 1;
      this.satelliteImageRadioButton.Text = "Google Map 卫星影像";
      this.satelliteImageRadioButton.UseVisualStyleBackColor = true;
      // 
      // okButton
      // 
      this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.okButton.Location = new System.Drawing.Point(74, 92);
      this.okButton.Name = "okButton";
      this.okButton.Size = new System.Drawing.Size(67, 23);
      this.okButton.TabIndex = 3;
      this.okButton.Text = "确定";
      this.okButton.UseVisualStyleBackColor = true;
      this.okButton.Click += new System.EventHandler(this.okButton_Click);
      // 
      // cancelButton
      // 
      this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.cancelButton.Location = new System.Drawing.Point(147, 92);
      this.cancelButton.Name = "cancelButton";
      this.cancelButton.Size = new System.Drawing.Size(66, 23);
      this.cancelButton.TabIndex = 4;
      this.cancelButton.Text = "取消";
      this.cancelButton.UseVisualStyleBackColor = true;
      this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
      // 
      // FormShowLayerUI
      // 
      this.AcceptButton = this.okButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.cancelButton;
      this.ClientSize = new System.Drawing.Size(225, 127);
      this.Controls.Add(this.roadNameRadioButton);
      this.Controls.Add(this.cancelButton);
      this.Controls.Add(this.vectorMapRadioButton);
      this.Controls.Add(this.okButton);
      this.Controls.Add(this.satelliteImageRadioButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "FormShowLayerUI";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "选择商业地图服务";
      this.Load += new System.EventHandler(this.FormShowLayerUI_Load);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    private System.Windows.Forms.RadioButton roadNameRadioButton;
    private System.Windows.Forms.RadioButton vectorMapRadioButton;
    private System.Windows.Forms.RadioButton satelliteImageRadioButton;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.Button cancelButton;
    private System.ComponentModel.IContainer components = null;
    #endregion
  }
}
