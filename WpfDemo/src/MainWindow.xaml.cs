/*
 * Runs a PDF signing session from a WPF window through a PdfSignClient. Picking a device model
 * creates and initializes the client asynchronously and subscribes SignClient_SignEnd. The source,
 * logo, version and serial buttons are enabled only after that succeeds. Sign sends the paths,
 * stroke settings, fingerprint colors and current session id to the client, then locks the
 * controls until SignEnd or Abort unlocks them. SignEnd stores the image paths and base64 data
 * that the view buttons read later. A registered window message closes the window, and closing
 * unhooks and uninitializes the client.
 */
using PdfSign;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace WpfDemo
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// RegisterWindowMessage gives every process that registers this same name the same message
    /// number, so another program can post it to make this window close.
    /// </summary>
    private const string CLOSE_MESSAGE = "PPLD1000_Uninstall";
    /// <summary>
    /// Stays 0 until MainWindow_SourceInitialized registers CLOSE_MESSAGE; WndProc compares every
    /// incoming message with it.
    /// </summary>
    private uint closeMsg;
    private HwndSource hwndSource;
    private IntPtr myHandle;
    private PdfSignClient signClient;
    /// <summary>
    /// Keeps its default value until New Session assigns a fresh Guid; it is shown in tbSessionId
    /// and sent with each StartSign.
    /// </summary>
    private Guid sessionId;
    /// <summary>
    /// Set by the last SignEnd and cleared when a new source PDF is picked; BtnViewImage_OnClick
    /// opens the folder of the first entry.
    /// </summary>
    private List<string> imageFile;
    /// <summary>
    /// Base64 strings from the last SignEnd, shown by ImageBase64Window; also cleared on a new
    /// source PDF.
    /// </summary>
    private List<string> imageData;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string msgName);

    public MainWindow()
    {
      this.InitializeComponent();
      // The hook and the message registration wait for SourceInitialized, when the window's HWND
      // has been created.
      this.SourceInitialized += new EventHandler(this.MainWindow_SourceInitialized);
      this.Closing += new CancelEventHandler(this.MainWindow_Closing);
    }

    private void MainWindow_SourceInitialized(object sender, EventArgs e)
    {
      this.myHandle = new WindowInteropHelper(this).EnsureHandle();
      this.hwndSource = HwndSource.FromHwnd(this.myHandle);
      // FromHwnd can return null; then no hook is added and the close message is never handled.
      if (this.hwndSource != null)
        this.hwndSource.AddHook(new HwndSourceHook(this.WndProc));
      this.closeMsg = MainWindow.RegisterWindowMessage(CLOSE_MESSAGE);
      this.tbSessionId.Text = this.sessionId.ToString();
    }

    private void MainWindow_Closing(object sender, CancelEventArgs e)
    {
      // A new delegate for the same method on the same instance compares equal, so this removes
      // the hook added at startup.
      this.hwndSource.RemoveHook(new HwndSourceHook(this.WndProc));
      // signClient is null when no device was chosen or Init failed, so there is nothing to
      // release.
      if (this.signClient == null)
        return;
      // Unsubscribing first keeps a SignEnd raised during uninitialization from reaching this
      // window.
      this.signClient.SignEnd -= new EventHandler<SignEndArgs>(this.SignClient_SignEnd);
      this.signClient.PPLD1000_UnInitial();
    }

    /// <summary>
    /// Called when a signing started by BtnSign_OnClick finishes. It stores the result images and
    /// re-enables the controls that Sign disabled.
    /// </summary>
    private void SignClient_SignEnd(object sender, SignEndArgs e)
    {
      this.imageFile = e.ImageFile;
      this.imageData = e.ImageData;
      this.tbStatus.Text = "Sign ended. Result=" + e.ErrorCode.ToString() + "\nSession id: " + e.SessionId.ToString();
      // Only Success enables View; any other code leaves just the result text.
      if (e.ErrorCode == ErrorCode.Success)
      {
        this.tbStatus.Text += "\nNew file is saved.";
        this.btnView.IsEnabled = true;
      }
      else if (e.ErrorCode == ErrorCode.CloseNotSaved)
        this.tbStatus.Text += "\nFile not saved.";
      this.btnAbort.IsEnabled = false;
      this.btnSign.IsEnabled = true;
      this.btnBrowseSource.IsEnabled = true;
      this.btnBrowseTarget.IsEnabled = true;
      this.btnNewSession.IsEnabled = true;
    }

    private void BtnBrowseSource_OnClick(object sender, RoutedEventArgs e)
    {
      using (System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog())
      {
        fileDialog.Filter = "PDF Files (*pdf)|*pdf";
        fileDialog.Title = "Open PDF file...";
        if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return;
        // These results belong to the previous source file, so they are dropped.
        this.imageFile = null;
        this.imageData = null;
        this.tbSourceFile.Text = fileDialog.FileName;
        try
        {
          string withoutExtension = Path.GetFileNameWithoutExtension(fileDialog.FileName);
          string directoryName = Path.GetDirectoryName(fileDialog.FileName);
          // For C:\docs\report.pdf the proposed target is C:\docs\report-signed.pdf, in the same
          // folder.
          string str = withoutExtension + "-signed.pdf";
          this.tbTargetFile.Text = Path.Combine(directoryName, str);
          this.btnBrowseTarget.IsEnabled = true;
          this.btnNewSession.IsEnabled = true;
          this.btnSign.IsEnabled = true;
          this.btnView.IsEnabled = false;
          this.tbStatus.Text = "Please click [Sign] button to start";
        }
        catch (Exception ex)
        {
          string str = "Invalid PDF file:\n" + fileDialog.FileName + "\n" + ex.Message;
          MessageBox.Show(this, str, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
      }
    }

    private void BtnBrowseTarget_OnClick(object sender, RoutedEventArgs e)
    {
      using (System.Windows.Forms.SaveFileDialog fileDialog = new System.Windows.Forms.SaveFileDialog())
      {
        fileDialog.FileName = this.tbTargetFile.Text;
        fileDialog.Filter = "PDF Files (*pdf)|*pdf";
        fileDialog.Title = "Save new PDF file...";
        if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return;
        // The comparison ignores case, so report.pdf and REPORT.PDF count as the same file. In
        // that case the previous target is kept.
        if (string.Equals(this.tbSourceFile.Text, fileDialog.FileName, StringComparison.OrdinalIgnoreCase))
        {
          MessageBox.Show(this, "You cannot save to the same PDF file.", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        else
          this.tbTargetFile.Text = fileDialog.FileName;
      }
    }

    private void BtnNewSession_OnClick(object sender, RoutedEventArgs e)
    {
      this.sessionId = Guid.NewGuid();
      this.tbSessionId.Text = this.sessionId.ToString();
    }

    private void BtnSign_OnClick(object sender, RoutedEventArgs e)
    {
      // Each solid-filled rectangle in colorPanel, added by BtnAddColor_OnClick, becomes one
      // fingerprint color. An empty panel gives an empty list.
      List<System.Drawing.Color> fingerprintColors = new List<System.Drawing.Color>();
      foreach (UIElement child in this.colorPanel.Children)
      {
        if (child is Rectangle rectangle && rectangle.Fill is SolidColorBrush fill)
          fingerprintColors.Add(System.Drawing.Color.FromArgb(fill.Color.A, fill.Color.R, fill.Color.G, fill.Color.B));
      }
      // Black is used unless strokeColorGrid has a solid background, which BtnStrokeColor_OnClick
      // sets.
      System.Drawing.Color color = System.Drawing.Color.Black;
      if (this.strokeColorGrid.Background is SolidColorBrush background)
        color = System.Drawing.Color.FromArgb(background.Color.A, background.Color.R, background.Color.G, background.Color.B);
      // The slider value is truncated by the int cast; for example, 2.7 is sent as 2. Password is
      // always null, so the client gets no PDF password from here.
      ErrorCode errorCode = this.signClient.PPLD1000_StartSign(new SignParam()
      {
        InputFile = this.tbSourceFile.Text,
        OutputFile = this.tbTargetFile.Text,
        Password = null,
        StrokeThickness = (int) this.strokeSlider.Value,
        StrokeColor = color,
        FingerprintColors = fingerprintColors,
        SessionId = this.sessionId
      });
      this.tbStatus.Text = "PPLD1000StartSign: " + errorCode.ToString();
      // On failure nothing is locked, so the user can change settings and try again.
      if (errorCode != ErrorCode.Success)
        return;
      this.tbStatus.Text += "\nPlease start signing. \nClick [❌Close] on Sign Pad to finish signing. \nClick [Abort] to cancel.";
      // These stay locked until SignClient_SignEnd or BtnAbort_OnClick enables them again.
      this.btnSign.IsEnabled = false;
      this.btnView.IsEnabled = false;
      this.btnBrowseSource.IsEnabled = false;
      this.btnBrowseTarget.IsEnabled = false;
      this.btnNewSession.IsEnabled = false;
      this.btnAbort.IsEnabled = true;
    }

    private void BtnView_OnClick(object sender, RoutedEventArgs e)
    {
      if (File.Exists(this.tbTargetFile.Text))
      {
        try
        {
          Process.Start(this.tbTargetFile.Text);
        }
        catch (Exception ex)
        {
          MessageBox.Show(this, ex.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
      }
      else
      {
        string str = "Invalid target PDF file:\n" + this.tbTargetFile.Text;
        MessageBox.Show(this, str, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
      }
    }

    private void BtnViewImage_OnClick(object sender, RoutedEventArgs e)
    {
      if (this.imageFile == null || this.imageFile.Count == 0)
      {
        MessageBox.Show(this, "No image file to view.", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      else
      {
        try
        {
          // Only the folder of the first image path is opened.
          Process.Start(Path.GetDirectoryName(this.imageFile[0]));
        }
        catch (Exception ex)
        {
          MessageBox.Show(this, ex.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
      }
    }

    private void BtnViewBase64_OnClick(object sender, RoutedEventArgs e)
    {
      if (this.imageData == null || this.imageData.Count == 0)
      {
        MessageBox.Show(this, "No image base64 to view.", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      else
      {
        // ShowDialog blocks until the base64 window closes. With Owner set, that window stays
        // above this one.
        new ImageBase64Window(this.imageData)
        {
          Owner = this
        }.ShowDialog();
      }
    }

    private void BtnAbort_OnClick(object sender, RoutedEventArgs e)
    {
      // The controls are unlocked at once, without waiting for SignEnd. View keeps the disabled
      // state that Sign gave it.
      this.signClient.PPLD1000_Abort();
      this.btnAbort.IsEnabled = false;
      this.btnSign.IsEnabled = true;
      this.btnBrowseSource.IsEnabled = true;
      this.btnBrowseTarget.IsEnabled = true;
      this.btnNewSession.IsEnabled = true;
    }

    private void BtnSetLogo_OnClick(object sender, RoutedEventArgs e)
    {
      using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
      {
        openFileDialog.Title = "Select an Image";
        openFileDialog.Filter = "Bitmap Image (.bmp)|*.bmp|Gif Image (.gif)|*.gif|JPEG Image (.jpg)|*.jpg|Png Image (.png)|*.png|Tiff Image (.tiff)|*.tiff";
        if (openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return;
        // The status shows the error code returned for the chosen image file.
        this.tbStatus.Text = "PPLD1000ShowLogoImage: " + this.signClient.PPLD1000_SetLogoImage(openFileDialog.FileName).ToString();
      }
    }

    private void BtnVersion_OnClick(object sender, RoutedEventArgs e)
    {
      string version = this.signClient.PPLD1000_GetVersion();
      this.tbStatus.Text = "PPLD1000GetVersion: " + version;
    }

    private void BtnSerial_OnClick(object sender, RoutedEventArgs e)
    {
      string serial = this.signClient.PPLD1000_GetSerial();
      this.tbStatus.Text = "PPLD1000GetSerial: " + serial;
    }

    private void BtnAddColor_OnClick(object sender, RoutedEventArgs e)
    {
      // The button is disabled once the count reaches 10, so this handler keeps the panel at 10
      // rectangles or fewer. For example, with 9 colors, adding one makes 10 and disables Add.
      if (this.colorPanel.Children.Count > 10)
        return;
      System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
      if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        this.colorPanel.Children.Add(new Rectangle()
        {
          Width = 28.0,
          Height = 28.0,
          Margin = new Thickness(1.0, 0.0, 1.0, 0.0),
          Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B))
        });
      // The default-color label is hidden once at least one color exists; BtnClearColor_OnClick
      // shows it again.
      if (this.colorPanel.Children.Count > 0)
        this.lbDefaultColor.Visibility = Visibility.Hidden;
      if (this.colorPanel.Children.Count < 10)
        return;
      this.btnAddColor.IsEnabled = false;
    }

    private void BtnClearColor_OnClick(object sender, RoutedEventArgs e)
    {
      this.colorPanel.Children.Clear();
      this.lbDefaultColor.Visibility = Visibility.Visible;
      this.btnAddColor.IsEnabled = true;
    }

    private void BtnStrokeColor_OnClick(object sender, RoutedEventArgs e)
    {
      System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
      if (colorDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        return;
      this.strokeColorGrid.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(colorDialog.Color.A, colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B));
    }

    /// <summary>
    /// This async void handler awaits Init, which catches its own exceptions and reports them in
    /// tbStatus.
    /// </summary>
    private async void BtnLD1000_OnClick(object sender, RoutedEventArgs e)
    {
      await this.Init(DeviceType.LD1000);
    }

    private async void BtnLD1000F_OnClick(object sender, RoutedEventArgs e)
    {
      await this.Init(DeviceType.LD1000F);
    }

    /// <summary>
    /// Builds a new client for the chosen model and awaits its initialization with the bundled logo
    /// path. Success subscribes SignEnd and unlocks the next steps. Failure or an exception drops
    /// the client and re-enables both device buttons so the user can try again.
    /// </summary>
    private async Task Init(DeviceType type)
    {
      try
      {
        // Both model buttons are disabled while awaiting, so a second initialization cannot start
        // meanwhile.
        this.btnLD1000F.IsEnabled = this.btnLD1000.IsEnabled = false;
        this.progress.Visibility = Visibility.Visible;
        this.signClient = new PdfSignClient();
        // RelativeSearchPath is null unless private probing paths are configured, in which case
        // the base directory is used. The logo is expected there as "logo file.jpg".
        string logoFilePath = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory, "logo file.jpg");
        // The await resumes on the WPF UI thread, so the control updates after it are made on the
        // thread that owns them.
        ErrorCode errorCode = await this.signClient.PPLD1000_InitialAsync(type, logoFilePath);
        this.progress.Visibility = Visibility.Hidden;
        this.tbStatus.Text = string.Format("PPLD1000Initial {0}: {1}", type, errorCode);
        if (errorCode == ErrorCode.Success)
        {
          this.signClient.SignEnd += new EventHandler<SignEndArgs>(this.SignClient_SignEnd);
          this.tbStatus.Text += "\nPlease select a PDF file.";
          this.btnBrowseSource.IsEnabled = true;
          this.btnVersion.IsEnabled = this.btnSerial.IsEnabled = this.btnSetLogo.IsEnabled = true;
          // Only the LD1000F model enables the fingerprint color buttons.
          if (type == DeviceType.LD1000F)
            this.btnClearColor.IsEnabled = this.btnAddColor.IsEnabled = true;
        }
        else
        {
          this.btnLD1000F.IsEnabled = this.btnLD1000.IsEnabled = true;
          // Dropping the failed client means MainWindow_Closing will not call PPLD1000_UnInitial
          // on it.
          this.signClient = null;
          if (errorCode == ErrorCode.LICENSE)
            this.tbStatus.Text += "\nThe trial SDK has expired, please contact SollaNo.";
        }
      }
      catch (Exception ex)
      {
        this.progress.Visibility = Visibility.Hidden;
        this.btnLD1000F.IsEnabled = this.btnLD1000.IsEnabled = true;
        this.signClient = null;
        this.tbStatus.Text = "Initial error: " + ex.ToString();
      }
    }

    /// <summary>
    /// Returns zero for every message and leaves handled false, so WPF still processes each one.
    /// The registered close message also closes the window.
    /// </summary>
    private IntPtr WndProc(
      IntPtr hWindow,
      int msg,
      IntPtr wParam,
      IntPtr lParam,
      ref bool handled)
    {
      if (msg == this.closeMsg)
        this.Close();
      return IntPtr.Zero;
    }
  }
}
