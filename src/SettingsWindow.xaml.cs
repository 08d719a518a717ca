using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace OhMyToken;

sealed partial class SettingsWindow
{
	// Window size, in DIPs, at "100%" scale.
	const double BaseWidth = 999, BaseHeight = 840;

	// The page never gets narrower than this; the scroll viewer scrolls instead.
	const double MinPageWidth = 888;

	// Space kept free above and below the icon preview, next to the rows.
	const double RowMargin = 3;

	// Pixel size the icon preview is rendered at.
	const int IconPreviewPixels = 256;

	static readonly SolidColorBrush EyeRed = new(Color.FromRgb(229, 28, 35));

	readonly SettingsModel model;
	readonly FormatEditor countdownEditor;
	readonly FormatEditor resetEditor;
	readonly FormatEditor estimateEditor;
	readonly TextBox SoonHoursBox = new() { Width = 54, MaxLength = 3, TextAlignment =
		TextAlignment.Center, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment =
		VerticalAlignment.Center, ToolTip = "1–168 小時" };
	readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	readonly AppSettings settings;
	readonly Func<IEnumerable<MetricSetting>, Theme, int, System.Drawing.Bitmap> renderIcon;
	readonly DispatcherTimer eyeTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
	// Which eye's popup is up: the check stops when that one is hidden or the pointer
	// has actually left it.
	FrameworkElement? activeEye;
	// The state as last applied; 套用 lights up when the current one differs.
	string appliedState = "";

	public SettingsWindow(AppSettings settings, bool autoStartEnabled, DateTime sampleReset,
		(string Label, DateTime Until) next, Func<IEnumerable<MetricSetting>, Theme, int, System.Drawing.Bitmap> renderIcon)
	{
		this.settings = settings;
		this.renderIcon = renderIcon;
		InitializeComponent();
		model = new SettingsModel(settings);
		RowsList.ItemsSource = model.Rows;
		foreach (var row in model.Rows)
			row.PropertyChanged += (_, _) => { UpdateIconPreview(); UpdateApplyButton(); };
		UpdateIconPreview();
		// This is recomputed on every call, so the countdown preview moves with each timer tick.
		TimeSpan left() => sampleReset - DateTime.Now;
		countdownEditor = new FormatEditor("倒數", settings.CountdownTemplate, TimeFormat.DefaultCountdown,
			f => TimeFormat.Countdown(f, left()));
		resetEditor = new FormatEditor("重置時間", settings.ResetTemplate, TimeFormat.DefaultReset,
			f => TimeFormat.Clock(f, sampleReset));
		TextBoxes.HideClearButton(SoonHoursBox);
		SoonHoursBox.PreviewTextInput += SoonHoursBox_PreviewTextInput;
		SoonHoursBox.LostFocus += SoonHoursBox_LostFocus;
		SoonHoursBox.Text = settings.SoonHours.ToString();
		SoonHoursBox.TextChanged += (_, _) => UpdateApplyButton();
		estimateEditor = new FormatEditor("預計", settings.EstimateTemplate, TimeFormat.DefaultEstimate,
			f => TimeFormat.Clock(f, next.Until, next.Label));
		foreach (var block in new UIElement[] { countdownEditor, resetEditor, SoonRow(), estimateEditor })
		{
			// Dividers go only between blocks, never before the first one.
			if (FormatList.Children.Count > 0) FormatList.Children.Add(Divider());
			FormatList.Children.Add(block);
		}
		FormatList.Children.Add(Divider());
		FormatList.Children.Add(FormatEditor.Legend(TimeFormat.AllTokens));
		// This ticks once a second so the countdown preview and the icon stay live.
		previewTimer.Tick += (_, _) =>
		{
			countdownEditor.UpdatePreview(); UpdateIconPreview();
		};
		previewTimer.Start();
		// The timer is stopped on close so it doesn't keep rendering after the window is gone.
		Closed += (_, _) => previewTimer.Stop();
		foreach (var theme in Theme.Presets)
		{
			var button = new RadioButton
			{
				Content = ThemePreview.Create(theme),
				IsChecked = theme == Theme.Get(settings.Theme),
				Style = (Style)FindResource("ThemeChoice"),
				GroupName = "Theme"
			};
			button.Checked += (_, _) =>
			{
				// The theme is written straight into settings and applied at once, outside Commit.
				// It is not part of CurrentState, so picking a theme doesn't light 套用.
				settings.Theme = theme.Name;
				ThemeChanged?.Invoke();
				UpdateIconPreview();
			};
			ThemeButtons.Children.Add(button);
		}
		var scaleLabels = AppSettings.ScaleOptions.Select(v => $"{v}%").ToList();
		SettingsScaleBox.ItemsSource = scaleLabels;
		TooltipScaleBox.ItemsSource = scaleLabels;
		MenuScaleBox.ItemsSource = scaleLabels;
		SettingsScaleBox.SelectedIndex = Array.IndexOf(AppSettings.ScaleOptions, settings.SettingsScale);
		TooltipScaleBox.SelectedIndex = Array.IndexOf(AppSettings.ScaleOptions, settings.TooltipScale);
		// The gauge list is built separately because it also shows a size that isn't among the
		// options.
		SetGaugeScaleItems(settings.GaugeScale);
		MenuScaleBox.SelectedIndex = Array.IndexOf(AppSettings.ScaleOptions, settings.MenuScale);
		AutoStartBox.IsChecked = autoStartEnabled;
		VersionText.Text = AppInfo.VersionLabel;
		VersionLink.NavigateUri = new Uri("https://app-home.example/devlog/");
		SiteText.Text = "https://app-home.example";
		SiteLink.NavigateUri = new Uri("https://app-home.example");
		MailText.Text = "support@app-home.example";
		MailLink.NavigateUri = new Uri("mailto:support@app-home.example");
		GaugeTitleSwitch.IsChecked = settings.ShowGaugeTitle;
		GaugeTitleBox.Text = settings.GaugeTitle;
		GaugeTitleSwitch.Checked += (_, _) => UpdateGaugeTitle();
		GaugeTitleSwitch.Unchecked += (_, _) => UpdateGaugeTitle();
		GaugeTitleBox.TextChanged += (_, _) => UpdateGaugeTitle();
		TooltipEyeHost.Content = MakeEye(PreviewPart.Tooltip,
			() => AppSettings.ScaleOptions[TooltipScaleBox.SelectedIndex]);
		GaugeEyeHost.Content = MakeEye(PreviewPart.Gauge, () => SelectedGaugeScale);
		MenuEyeHost.Content = MakeEye(PreviewPart.Menu,
			() => AppSettings.ScaleOptions[MenuScaleBox.SelectedIndex]);
		eyeTimer.Tick += (_, _) => CheckEye();
		Closed += (_, _) => StopPreview();
		// The rest of the page's controls, watched once they all exist.
		foreach (var ed in new[] { countdownEditor, resetEditor, estimateEditor })
			ed.Changed += UpdateApplyButton;
		foreach (var cb in new[] { SettingsScaleBox, TooltipScaleBox, GaugeScaleBox, MenuScaleBox })
			cb.SelectionChanged += (_, _) => UpdateApplyButton();
		AutoStartBox.Checked += (_, _) => UpdateApplyButton();
		AutoStartBox.Unchecked += (_, _) => UpdateApplyButton();

		// Taken only after every control holds its saved value, so the page opens with 套用 off; the
		// handlers wired above then compare against this.
		appliedState = CurrentState();
		UpdateApplyButton();
		UpdateGaugeTitle();
		ApplyScale();
	}

	public event Action? Applied;
	public event Action? ThemeChanged;
	public event Action<PreviewPart, int>? PreviewRequested;
	public event Action? PreviewEnded;
	public bool AutoStartEnabled => AutoStartBox.IsChecked == true;
	public bool ReloadRequested { get; private set; }

	// Everything there is to save, as one string; 套用 lights up when it differs from
	// the applied one.
	string CurrentState() => System.Text.Json.JsonSerializer.Serialize(new object[]
	{ model.ToSettings(), countdownEditor.Format, resetEditor.Format, SoonHours, estimateEditor.Format,
		SettingsScaleBox.SelectedIndex, TooltipScaleBox.SelectedIndex, SelectedGaugeScale,
		MenuScaleBox.SelectedIndex, AutoStartEnabled,
		GaugeTitleSwitch.IsChecked == true, GaugeTitleBox.Text });

	// Skipped while the constructor is still building the editors, and while the gauge list is
	// being rebuilt.
	void UpdateApplyButton()
	{
		// Editors and row handlers can fire while the constructor is still running, before every
		// field that CurrentState reads exists, so the comparison is skipped until estimateEditor
		// is assigned. Replacing the gauge items can clear the selection for a moment, and
		// SelectedGaugeScale has nothing to read until SetGaugeScaleItems selects again.
		if (model is null || estimateEditor is null || GaugeScaleBox.SelectedItem is null) return;
		ApplyButton.IsEnabled = CurrentState() != appliedState;
	}

	// From outside, when the gauge size changes elsewhere: show it, and if nothing here
	// was pending, count the new state as applied.
	public void SyncGaugeScale(int scale)
	{
		// The comparison has to run before the items change; afterwards the new size would always
		// count as pending.
		var synced = CurrentState() == appliedState;
		SetGaugeScaleItems(scale);
		if (synced) appliedState = CurrentState();
		UpdateApplyButton();
	}

	// The gauge sizes, sorted, with the current one added in if it isn't among them.
	void SetGaugeScaleItems(int current)
	{
		// Adding the current value in guarantees IndexOf finds it. For example, options 50, 100,
		// 150 and a current 120 give 50, 100, 120, 150, with index 2 selected.
		var values = AppSettings.GaugeScaleOptions.Append(current).Distinct().Order().ToList();
		GaugeScaleBox.ItemsSource = values.Select(v => $"{v}%").ToList();
		GaugeScaleBox.SelectedIndex = values.IndexOf(current);
	}

	/// <summary>
	/// This reads the size back from the item text, so it relies on the items being formatted as
	/// "{v}%" in SetGaugeScaleItems.
	/// </summary>
	int SelectedGaugeScale => int.Parse(((string)GaugeScaleBox.SelectedItem).TrimEnd('%'));

	// A red eye icon that, while hovered, asks for a preview of that part at its chosen
	// size.
	Border MakeEye(PreviewPart part, Func<int> scale)
	{
		var eye = new Border
		{
			Width = 27, Height = 24, CornerRadius = new CornerRadius(6),
			Margin = new Thickness(9, 0, 0, 0),
			Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
			BorderThickness = new Thickness(1), Cursor = Cursors.Help, VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock
			{
				Text = "\uE890", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15,
				Foreground = EyeRed, HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			}
		};
		eye.MouseEnter += (_, _) =>
		{
			eye.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
			eye.BorderBrush = EyeRed;
			// Re-entering the eye that is already active sends no new request; only the first
			// entry for that eye starts the preview and the polling.
			if (activeEye == eye) return;
			activeEye = eye;
			PreviewRequested?.Invoke(part, scale());
			eyeTimer.Start();
		};
		eye.MouseLeave += (_, _) =>
		{
			eye.Background = Brushes.Transparent; eye.BorderBrush = Brushes.Transparent;
			// No StopPreview here: eyeTimer ends the preview once the cursor is actually
			// outside the eye.
		};
		return eye;
	}

	void CheckEye()
	{
		var eye = activeEye;
		// Polling ends the preview when the eye is hidden, even if the cursor is still over it,
		// since MouseLeave may not fire then.
		if (eye is null || !eye.IsVisible) { StopPreview(); return; }
		// Cursor.Position and PointToScreen are both in screen pixels. Min and Max cover corners
		// that come out swapped, for example under a flipped transform.
		var p = System.Windows.Forms.Cursor.Position;
		var a = eye.PointToScreen(new Point(0, 0));
		var b = eye.PointToScreen(new Point(eye.ActualWidth, eye.ActualHeight));
		if (p.X < Math.Min(a.X, b.X) || p.X > Math.Max(a.X, b.X)
			|| p.Y < Math.Min(a.Y, b.Y) || p.Y > Math.Max(a.Y, b.Y)) StopPreview();
	}

	void StopPreview()
	{
		// The timer stops first. The null check makes PreviewEnded fire at most once per preview,
		// even when both the timer and Closed call this.
		eyeTimer.Stop();
		if (activeEye is null) return;
		activeEye = null;
		PreviewEnded?.Invoke();
	}

	// The label box is only asked for while the switch is on.
	void UpdateGaugeTitle()
	{
		GaugeTitleBox.IsEnabled = GaugeTitleSwitch.IsChecked == true;
		// Reset is offered only while the box is editable and differs from the default label.
		GaugeTitleReset.IsEnabled = GaugeTitleBox.IsEnabled && GaugeTitleBox.Text != "Claude 用量";
		UpdateApplyButton();
	}

	void GaugeTitleReset_Click(object sender, RoutedEventArgs e) => GaugeTitleBox.Text = "Claude 用量";

	// Closes the window, flagging that the caller should open it again.
	public void RequestReload() { ReloadRequested = true; Close(); }

	void Reload_Click(object sender, RoutedEventArgs e) => RequestReload();

	/// <summary>
	/// The preview stays square and as tall as the rows, less RowMargin top and bottom. Max(0)
	/// stops the size going negative before layout.
	/// </summary>
	void RowsList_SizeChanged(object? sender, SizeChangedEventArgs e) =>
		IconPreview.Width = IconPreview.Height = Math.Max(0, RowsList.ActualHeight - RowMargin * 2);

	void UpdateIconPreview()
	{
		// The bitmap is disposed as soon as it has been written out as PNG.
		using var bmp = renderIcon(model.Rows.Select(r => r.Setting), Theme.Get(settings.Theme),
			IconPreviewPixels);
		using var stream = new MemoryStream();
		bmp.Save(stream, ImageFormat.Png);
		// Save leaves the position at the end, so the stream must be rewound before decoding.
		stream.Position = 0;
		// OnLoad decodes the whole image now. Without it the image would read from the stream
		// after the using block had disposed it.
		IconPreview.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
	}

	/// <summary>
	/// The page fills the viewport minus its margins but never drops below MinPageWidth. Below that
	/// width the horizontal bar appears.
	/// </summary>
	void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e) =>
		Page.Width = Math.Max(MinPageWidth, Scroll.ViewportWidth - Page.Margin.Left - Page.Margin.Right);

	// Scales the whole page by the settings-window size and sizes the window to match,
	// recentring it once it's shown.
	void ApplyScale()
	{
		// For example, at 125% the factor is 1.25, so the window asks for 1248.75 × 1050 DIPs,
		// capped by the work area.
		var factor = settings.SettingsScale / 100.0;
		var work = SystemParameters.WorkArea;
		Root.LayoutTransform = new ScaleTransform(factor, factor);
		// Never larger than the screen's work area; the scroll viewer takes the rest.
		Width = Math.Min(BaseWidth * factor, work.Width);
		Height = Math.Min(BaseHeight * factor, work.Height);
		// Before the window is loaded, WindowStartupLocation="CenterScreen" places it; only a
		// later rescale has to recentre it by hand.
		if (!IsLoaded) return;
		Left = work.Left + (work.Width - Width) / 2;
		Top = work.Top + (work.Height - Height) / 2;
	}

	void Commit()
	{
		settings.Metrics = model.ToSettings();
		settings.CountdownTemplate = countdownEditor.Format;
		settings.ResetTemplate = resetEditor.Format;
		settings.SoonHours = SoonHours;
		// This writes the clamped value back into the box, so a typed 999 shows as 168.
		SoonHoursBox.Text = settings.SoonHours.ToString();
		settings.EstimateTemplate = estimateEditor.Format;
		settings.SettingsScale = AppSettings.ScaleOptions[SettingsScaleBox.SelectedIndex];
		settings.TooltipScale = AppSettings.ScaleOptions[TooltipScaleBox.SelectedIndex];
		settings.GaugeScale = SelectedGaugeScale;
		settings.MenuScale = AppSettings.ScaleOptions[MenuScaleBox.SelectedIndex];
		settings.ShowGaugeTitle = GaugeTitleSwitch.IsChecked == true;
		settings.GaugeTitle = GaugeTitleBox.Text;
		Applied?.Invoke();
		// The state is recorded only after the Applied handlers have run.
		appliedState = CurrentState();
		UpdateApplyButton();
	}

	void Ok_Click(object sender, RoutedEventArgs e)
	{
		if (CommitAndConfirmScale()) Close();
	}

	void Apply_Click(object sender, RoutedEventArgs e) => CommitAndConfirmScale();

	// If「套用」just changed this window's own size, run the reversible confirmation and
	// undo the change if it's declined. Everything else applied stays applied.
	bool CommitAndConfirmScale()
	{
		// Commit runs first so that Applied fires and the window shows the new size before asking.
		// If the size is declined, the box is reset and Commit runs again, so Applied fires a
		// second time with the old size. Returning false keeps 確 from closing the window.
		var before = settings.SettingsScale;
		Commit();
		if (settings.SettingsScale == before) return true;
		ApplyScale();
		if (KeepScaleDialog.Ask(this, settings.SettingsScale, before)) return true;
		SettingsScaleBox.SelectedIndex = Array.IndexOf(AppSettings.ScaleOptions, before);
		Commit();
		ApplyScale();
		return false;
	}

	// What's actually in the box; a blank or unreadable one falls back to what we had,
	// and anything outside 1–168 clamps to the nearest edge.
	int SoonHours => Math.Clamp(int.TryParse(SoonHoursBox.Text, out var v) ? v : settings.SoonHours,
		1, 168);

	/// <summary>
	/// Only ASCII digits can be typed, so signs and other characters are rejected here.
	/// </summary>
	void SoonHoursBox_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
		e.Handled = !e.Text.All(char.IsAsciiDigit);

	void SoonHoursBox_LostFocus(object sender, RoutedEventArgs e) =>
		// Normalizes what's visible (leading zeros etc.) to the clamped value.
		SoonHoursBox.Text = SoonHours.ToString();

	// The row in the format list that sets when the「倒數」format takes over.
	Grid SoonRow()
	{
		var grid = new Grid
		{
			ToolTip = "「滑鼠移過去」選「重置→倒數」的項目，剩不到這麼多小時改用「倒數」格式"
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Label" });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var line = new StackPanel { Orientation = Orientation.Horizontal };
		line.Children.Add(new TextBlock { Text = "本週重置剩不到", VerticalAlignment = VerticalAlignment.Center });
		line.Children.Add(SoonHoursBox);
		line.Children.Add(new TextBlock { Text = "小時改用「倒數」格式", VerticalAlignment = VerticalAlignment.Center });
		Grid.SetColumnSpan(line, 2);
		grid.Children.Add(line);
		return grid;
	}

	static Border Divider()
	{
		var divider = new Border
		{
			Height = 1,
			Margin = new Thickness(0, 9, 0, 9)
		};
		divider.SetResourceReference(Border.BackgroundProperty, "CardStrokeColorDefaultBrush");
		return divider;
	}

	void ResetLabel_Click(object sender, RoutedEventArgs e) =>
		((MetricRow)((FrameworkElement)sender).DataContext).ResetLabel();

	// Every label box, in the list and on the title box alike: hides its clear button as
	// it's created.
	void Label_Initialized(object sender, EventArgs e) => TextBoxes.HideClearButton((TextBox)sender);

	void Link_Click(object sender, RoutedEventArgs e)
	{
		if (sender is Hyperlink h && h.NavigateUri is Uri uri)
			Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
	}
}
