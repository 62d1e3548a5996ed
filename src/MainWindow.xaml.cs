/*
 * On load, fetches JSON from a fixed endpoint, reads its "pic" field and shows it: an .mp4 plays
 * in mediaPlayer, and anything else goes to loadingImage through XamlAnimatedGif. Showing content
 * starts a timer that closes the window after loadingMaxSecond seconds and runs the fade-in
 * storyboard. The window also hooks its Win32 message handling, so another process can send
 * WM_COPYDATA with a JSON {event_name, data} object, and "update_load_page" passes data to the
 * same display method. Failures in fetching, parsing and message handling are swallowed, leaving
 * the window as it is.
 */
using _tellaLio.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace _tellaLio
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handle of this window's HWND. It is set in OnSourceInitialized and stays zero until
        /// then.
        /// </summary>
        IntPtr curHandle = IntPtr.Zero;

        /// <summary>
        /// Seconds between showing content and the timer closing the window.
        /// </summary>
        private static readonly int loadingMaxSecond = 6;
        private static readonly string LOADING_RESOURCE_URL = @"https://web.game-portal.example/api/cms/index.php?aid=1215203&title=1&open_in_browser=true";
        //定义停止播放的计时器
        private DispatcherTimer _closeTimer;
        public MainWindow()
        {
            InitializeComponent();
            // The fetch waits for Loaded, so the window is shown before the request starts.
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetLoadingResource();
        }

        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the tick cannot fire again while the window closes.
            _closeTimer.Stop();
            this.Close();
        }

        private async void SetLoadingResource()
        {
            // Defaults: three tries, one second apart.
            HttpClientHelper httpHelper = new HttpClientHelper();
            try
            {
                // If every try fails, the empty string makes JObject.Parse throw. The empty catch
                // absorbs this, so nothing is shown and no close timer starts.
                var responseStr = await httpHelper.GetAsyncWithRetry(LOADING_RESOURCE_URL);
                var jsonUrl = JObject.Parse(responseStr);
                // A missing "pic" key gives null, which ShowLoadingResource treats as nothing to
                // show.
                var pic = jsonUrl["pic"]?.ToString();
                //确保在主线程更新UI
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowLoadingResource(pic);
                });
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Shows pic, an image address or an .mp4, then starts the close timer and the fade-in.
        /// An empty pic shows nothing. Called on the UI thread.
        /// </summary>
        private void ShowLoadingResource(string pic)
        {
            if (!string.IsNullOrEmpty(pic))
            {
                //视频
                if (pic.EndsWith(".mp4"))
                {
                    pic = pic.Replace("https://", "http://");
                    Uri source = new Uri(pic, UriKind.Absolute);
                    if (mediaPlayer != null)
                    {
                        mediaPlayer.Visibility = Visibility.Visible;
                        loadingImage.Visibility = Visibility.Collapsed;
                        mediaPlayer.Source = source;
                        mediaPlayer.SpeedRatio = 1.0;
                        // When raised, mediaPlayer_Loaded builds its own close timer and begins
                        // the fade-in again.
                        mediaPlayer.Loaded += mediaPlayer_Loaded;
                        mediaPlayer.Play();
                    }
                }
                else
                {
                    loadingImage.Visibility = Visibility.Visible;
                    mediaPlayer.Visibility = Visibility.Collapsed;
                    //链接
                    XamlAnimatedGif.AnimationBehavior.SetSourceUri(loadingImage, new Uri(pic, UriKind.Absolute));
                }
                // 初始化定时器
                _closeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(loadingMaxSecond)
                };
                // The count starts at this call. With loadingMaxSecond at 6, the window closes six
                // seconds after the content is set.
                _closeTimer.Tick += CloseTimer_Tick;

                // 开始计时
                _closeTimer.Start();

                // 开始淡入动画
                BeginFadeIn();
            }
        }
        private void loadingImage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void BeginFadeIn()
        {
            // The same storyboard from window resources is begun once with the window and once
            // with mediaPlayer as the target root.
            var fadeInStoryboard = this.Resources["FadeInStoryboard"] as Storyboard;
            fadeInStoryboard.Begin(this);
            fadeInStoryboard.Begin(mediaPlayer);
        }

        private void BeginFadeOut()
        {
            var fadeOutStoryboard = this.Resources["FadeOutStoryboard"] as Storyboard;
            fadeOutStoryboard.Begin(this);
            fadeOutStoryboard.Begin(mediaPlayer);
        }

        /// <summary>
        /// Closes the window when the fade-out finishes, which is the path CloseWithFadeOut relies
        /// on.
        /// </summary>
        private void FadeOutStoryboard_Completed(object sender, EventArgs e)
        {
            this.Close();
        }

        // 允许外部调用的淡出方法
        public void CloseWithFadeOut()
        {
            BeginFadeOut();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND first exists here, so the message hook can only be added from this point
            // on.
            var src = PresentationSource.FromVisual(this) as HwndSource;
            if (src != null) {
                curHandle = src.Handle;
                src.AddHook(WndProc);
            }
        }
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32API.WM_COPYDATA)
            {
                MessageBox.Show("WM_COPYDATA");
                Win32API.COPYDATASTRUCT cpdata = (Win32API.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(Win32API.COPYDATASTRUCT));
                string stringRecv = cpdata.lpData;
                if (!string.IsNullOrEmpty(stringRecv))
                {
                    try
                    {
                        JObject jsonRecv = JObject.Parse(stringRecv);
                        // Both keys are required, and event names other than "update_load_page"
                        // are ignored.
                        if (jsonRecv["event_name"] != null && jsonRecv["data"] != null)
                        {
                            string event_name = jsonRecv["event_name"].ToString();
                            string data_str = jsonRecv["data"].ToString();
                            switch (event_name)
                            {
                                case "update_load_page":
                                    {
                                        ShowLoadingResource(data_str);
                                        break;
                                    }
                            }
                        }
                    }catch { }
                }
            }
            // handled is never set, so the message also continues on to other hooks and default
            // processing.
            return hwnd;
        }

        private void mediaPlayer_Loaded(object sender, RoutedEventArgs e)
        {
            // Replaces _closeTimer with a fresh one timed from when the player is loaded.
            _closeTimer = new DispatcherTimer();
            _closeTimer.Interval = TimeSpan.FromSeconds(loadingMaxSecond);
            _closeTimer.Tick += CloseTimer_Tick;

            // 开始计时
            _closeTimer.Start();

            // 开始淡入动画
            BeginFadeIn();
        }

        private void mediaPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {

        }
    }
}
