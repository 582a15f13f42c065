using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace WpfDemo
{
  public class ImageBase64Window : Window, IComponentConnector
  {
    private readonly List<string> imageFile;
    internal ListView lvImageFiles;
    internal TextBox tbBase64Data;
    private bool _contentLoaded;

    public ImageBase64Window(List<string> imageFile)
    {
      this.InitializeComponent();
      this.imageFile = imageFile;
      for (int index = 0; index < imageFile.Count; ++index)
      {
        string str = "Image #" + index.ToString();
        int num = this.lvImageFiles.Items.Add((object) str);
      }
      if (this.lvImageFiles.Items.Count <= 0)
        return;
      this.lvImageFiles.SelectedIndex = 0;
    }

    private void LvImageFiles_OnSelectionChanged(
      object sender,
      SelectionChangedEventArgs e)
    {
      this.tbBase64Data.Text = this.imageFile[this.lvImageFiles.SelectedIndex];
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
      if (this._contentLoaded)
        return;
      this._contentLoaded = true;
      Application.LoadComponent((object) this, new Uri("/WpfDemo;component/imagebase64window.xaml", UriKind.Relative));
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
        case 1:
          this.lvImageFiles = (ListView) target;
          this.lvImageFiles.SelectionChanged += new SelectionChangedEventHandler(this.LvImageFiles_OnSelectionChanged);
          break;
        case 2:
          this.tbBase64Data = (TextBox) target;
          break;
        default:
          this._contentLoaded = true;
          break;
      }
    }
  }
}
