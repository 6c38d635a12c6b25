/*
 * Builds the archive page's view tree in code. A rounded video border holds a clipped container,
 * which stacks a transform layer with the camera view under a touch layer. Below it sits a control
 * panel with the time, speed, audio and fullscreen buttons, the timeline and four playback
 * buttons. The fields keep references that the fullscreen code resizes and moves between modes.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MobileClientV2.Controls;
using MobileClientV2.Graphics.Common;

namespace MobileClientV2.Views;

public partial class ArchivePage : ContentPage
{
    #region CONTROLS

    private ArchivePage Page;
    /// <summary>
    /// Has three rows: the video (star), the control panel and an empty third row; landscape spans
    /// the video border over all three.
    /// </summary>
    private Grid ArchiveContentGrid;
    private Border ArchiveVideoBorder;
    private Grid ArchiveVideoContainer;
    private Grid ArchiveVideoTransformLayer;
    /// <summary>
    /// Starts hidden while the no-data label shows; the two overlap in one cell.
    /// </summary>
    private ArchiveCameraView ArchiveCameraView;
    private GraphicsView ArchiveVideoTouchLayer;
    private Label ArchiveNoDataLabel;
    private Border ArchiveControlPanel;
    private Border ArchiveDateTimeButton;
    private Label CurrentArchiveTimeLabel;
    private Border ArchiveSpeedButton;
    private Label CurrentArchiveSpeedLabel;
    private Border ArchiveAudioButton;
    private Label ArchiveAudioIconLabel;
    private Button ArchiveFullscreenButton;
    private ArchiveTimelineView Timeline;
    private Button PlayPauseButton;
    /// <summary>
    /// Starts hidden and input-transparent, at ZIndex 1000 above the video row.
    /// </summary>
    private GraphicsView ArchiveVideoGlobalTouchLayer;
    private ArchiveDateTimePickerPopup ArchiveDateTimePickerPopup;
    private ArchiveExportPopup ArchiveExportPopup;

    #endregion

    #region LAYOUT

    /// <summary>
    /// Builds the whole page in code. The popups get no row, so they share row 0 with the content
    /// grid and overlay it.
    /// </summary>
    private void InitializeComponent()
    {
        Page = this;
        SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryMiddle");

        // Video area
        ArchiveCameraView = new ArchiveCameraView
        {
            Background = Brush.Black,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsVisible = false,
            VerticalOptions = LayoutOptions.FillAndExpand
        };

        ArchiveVideoTransformLayer = new Grid
        {
            AnchorX = 0.5,
            AnchorY = 0.5,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children = { ArchiveCameraView }
        };

        ArchiveVideoTouchLayer = new GraphicsView
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ZIndex = 100
        };

        ArchiveVideoContainer = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            IsClippedToBounds = true,
            VerticalOptions = LayoutOptions.Center,
            Children = { ArchiveVideoTransformLayer, ArchiveVideoTouchLayer }
        };

        ArchiveNoDataLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = true,
            VerticalOptions = LayoutOptions.Center
        };
        ArchiveNoDataLabel.SetDynamicResource(Label.TextColorProperty, "FontCellInfo");

        ArchiveVideoBorder = new Border
        {
            Margin = new Thickness(12, 16, 12, 0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
            StrokeThickness = 0,
            Content = new Grid
            {
                Children = { ArchiveVideoContainer, ArchiveNoDataLabel }
            }
        };
        ArchiveVideoBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "FlyoutItemBackground");

        // Date / time button
        var calendarIconLabel = new Label
        {
            FontFamily = "FASolid",
            FontSize = 14,
            Text = "\uF073",
            VerticalOptions = LayoutOptions.Center
        };
        calendarIconLabel.SetDynamicResource(Label.TextColorProperty, "FontCellHeader");

        CurrentArchiveTimeLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.NoWrap,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        CurrentArchiveTimeLabel.SetDynamicResource(Label.TextColorProperty, "FontPrimary");

        ArchiveDateTimeButton = new Border
        {
            HeightRequest = 42,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            StrokeThickness = 0,
            Content = new HorizontalStackLayout
            {
                Padding = new Thickness(12, 0),
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 7,
                VerticalOptions = LayoutOptions.Center,
                Children = { calendarIconLabel, CurrentArchiveTimeLabel }
            }
        };
        ArchiveDateTimeButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        var calendarTap = new TapGestureRecognizer();
        calendarTap.Tapped += OnCalendarClicked;
        ArchiveDateTimeButton.GestureRecognizers.Add(calendarTap);
        Grid.SetColumn(ArchiveDateTimeButton, 0);

        // Speed button
        CurrentArchiveSpeedLabel = new Label
        {
            CharacterSpacing = 0.2,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.NoWrap,
            Text = "x1",
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        CurrentArchiveSpeedLabel.SetDynamicResource(Label.TextColorProperty, "FontPrimary");

        ArchiveSpeedButton = new Border
        {
            Padding = new Thickness(8, 0),
            HeightRequest = 42,
            MinimumWidthRequest = 48,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            StrokeThickness = 0,
            Content = CurrentArchiveSpeedLabel
        };
        ArchiveSpeedButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        var speedTap = new TapGestureRecognizer();
        speedTap.Tapped += OnArchiveSpeedClicked;
        ArchiveSpeedButton.GestureRecognizers.Add(speedTap);

        // Audio button
        ArchiveAudioIconLabel = new Label
        {
            FontFamily = "FASolid",
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Center,
            Text = "\uF6A9",
            VerticalOptions = LayoutOptions.Center
        };
        ArchiveAudioIconLabel.SetDynamicResource(Label.TextColorProperty, "FontCellHeader");

        ArchiveAudioButton = new Border
        {
            HeightRequest = 42,
            IsVisible = false,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            StrokeThickness = 0,
            WidthRequest = 42,
            Content = ArchiveAudioIconLabel
        };
        ArchiveAudioButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        var audioTap = new TapGestureRecognizer();
        audioTap.Tapped += OnArchiveAudioClicked;
        ArchiveAudioButton.GestureRecognizers.Add(audioTap);

        // Fullscreen button
        ArchiveFullscreenButton = new Button
        {
            Padding = new Thickness(0),
            CornerRadius = 16,
            FontFamily = "FASolid",
            FontSize = 16,
            HeightRequest = 42,
            MinimumHeightRequest = 42,
            Text = "\uF065",
            WidthRequest = 42
        };
        ArchiveFullscreenButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        ArchiveFullscreenButton.SetDynamicResource(Button.TextColorProperty, "FontCellHeader");
        ArchiveFullscreenButton.Clicked += OnArchiveFullscreenClicked;

        var rightButtons = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { ArchiveSpeedButton, ArchiveAudioButton, ArchiveFullscreenButton }
        };
        Grid.SetColumn(rightButtons, 1);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Children = { ArchiveDateTimeButton, rightButtons }
        };

        // Timeline
        Timeline = new ArchiveTimelineView
        {
            Margin = new Thickness(0, 0, 0, 2),
            HeightRequest = 86,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        // Playback buttons
        var back10Button = new Button
        {
            CornerRadius = 16,
            FontFamily = "FASolid",
            FontSize = 18,
            Text = "\uF04A"
        };
        back10Button.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        back10Button.SetDynamicResource(Button.TextColorProperty, "FontPrimary");
        back10Button.Clicked += OnBack10SecondsClicked;
        Grid.SetColumn(back10Button, 0);

        PlayPauseButton = new Button
        {
            CornerRadius = 18,
            FontFamily = "FASolid",
            FontSize = 20,
            Text = "\uF04B",
            TextColor = Colors.White
        };
        PlayPauseButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentBlue");
        PlayPauseButton.Clicked += OnPlayPauseClicked;
        Grid.SetColumn(PlayPauseButton, 1);

        var forward10Button = new Button
        {
            CornerRadius = 16,
            FontFamily = "FASolid",
            FontSize = 18,
            Text = "\uF04E"
        };
        forward10Button.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        forward10Button.SetDynamicResource(Button.TextColorProperty, "FontPrimary");
        forward10Button.Clicked += OnForward10SecondsClicked;
        Grid.SetColumn(forward10Button, 2);

        var moreButton = new Button
        {
            CornerRadius = 16,
            FontFamily = "FASolid",
            FontSize = 18,
            Text = "\uF141"
        };
        moreButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
        moreButton.SetDynamicResource(Button.TextColorProperty, "FontPrimary");
        moreButton.Clicked += OnArchiveMoreClicked;
        Grid.SetColumn(moreButton, 3);

        var playbackGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10,
            Children = { back10Button, PlayPauseButton, forward10Button, moreButton }
        };

        // Control panel
        ArchiveControlPanel = new Border
        {
            Margin = new Thickness(12, 12, 12, 10),
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(22) },
            StrokeThickness = 0,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { headerGrid, Timeline, playbackGrid }
            }
        };
        ArchiveControlPanel.SetDynamicResource(VisualElement.BackgroundColorProperty, "FlyoutItemBackground");
        Grid.SetRow(ArchiveControlPanel, 1);

        // Global touch layer
        ArchiveVideoGlobalTouchLayer = new GraphicsView
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            InputTransparent = true,
            IsVisible = false,
            VerticalOptions = LayoutOptions.FillAndExpand,
            ZIndex = 1000
        };
        Grid.SetRow(ArchiveVideoGlobalTouchLayer, 0);

        ArchiveContentGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Children = { ArchiveVideoBorder, ArchiveControlPanel, ArchiveVideoGlobalTouchLayer }
        };

        // Popups
        ArchiveDateTimePickerPopup = new ArchiveDateTimePickerPopup();
        ArchiveExportPopup = new ArchiveExportPopup();

        Content = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Children = { ArchiveContentGrid, ArchiveDateTimePickerPopup, ArchiveExportPopup }
        };
    }

    #endregion
}
