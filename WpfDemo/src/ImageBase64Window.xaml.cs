/*
 * Shows a list of base64 image strings: the constructor adds one "Image #n" entry per string and
 * selects the first, and each selection change copies the matching string into the text box.
 */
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
  public partial class ImageBase64Window : Window
  {
    private readonly List<string> imageFile;

    public ImageBase64Window(List<string> imageFile)
    {
      this.InitializeComponent();
      this.imageFile = imageFile;
      // List position equals the index into imageFile, which the selection handler relies on.
      for (int index = 0; index < imageFile.Count; ++index)
      {
        this.lvImageFiles.Items.Add("Image #" + index.ToString());
      }
      if (this.lvImageFiles.Items.Count <= 0)
        return;
      this.lvImageFiles.SelectedIndex = 0;
    }

    private void LvImageFiles_OnSelectionChanged(
      object sender,
      SelectionChangedEventArgs e)
    {
      // SelectedIndex is -1 when nothing is selected.
      if (this.lvImageFiles.SelectedIndex < 0)
        return;
      this.tbBase64Data.Text = this.imageFile[this.lvImageFiles.SelectedIndex];
    }
  }
}
