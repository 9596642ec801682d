/*
 * Builds the challenges page in code: a tab toggle above a matches list whose header holds
 * community challenges and a following-only switch, and whose footer holds bound empty-state and
 * explainer cards.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XF.Material.Forms.UI;

namespace velreza.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChallengesHub : Controls.BottomBarPage
	{
		private CollectionView collectionView;
		/// <summary>
		/// Its binding writes FollowingOnly to the binding context; a change to FollowingOnly is
		/// never read back into the switch.
		/// </summary>
		private MaterialSwitch materialSwitch;
		private Label explainer2;
		private Label explainer3;
		private Label explainer4;

		public ChallengesHub()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			var content = new StackLayout();

			var tabToggle = new Controls.TabToggle();
			tabToggle.SetBinding(Controls.TabToggle.ButtonCommandsProperty, new Binding("TabCommands", BindingMode.OneTime));
			tabToggle.SetBinding(Controls.TabToggle.ButtonTextProperty, new Binding("TabText", BindingMode.OneTime));
			tabToggle.HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 90d : 60d;
			tabToggle.SetValue(Controls.TabToggle.TabsProperty, 2);
			content.Children.Add(tabToggle);

			collectionView = new CollectionView();
			collectionView.StyleId = "collectionView";
			collectionView.Margin = new Thickness(16d, 0d);
			collectionView.BackgroundColor = Color.Transparent;
			collectionView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Matches", BindingMode.OneWay));
			collectionView.SelectionMode = SelectionMode.None;
			collectionView.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
			var matchesLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical);
			matchesLayout.HorizontalItemSpacing = 12d;
			matchesLayout.Span = Device.Idiom == TargetIdiom.Tablet ? 2 : 1;
			matchesLayout.VerticalItemSpacing = 12d;
			collectionView.ItemsLayout = matchesLayout;

			// Header: community challenges and the matches filter
			var header = new Grid();
			CompressedLayout.SetIsHeadless(header, true);
			header.RowSpacing = 0d;
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0d) });
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16d) });
			var communityLabelRow = new RowDefinition();
			communityLabelRow.SetBinding(RowDefinition.HeightProperty, new Binding("CommunityLabelHeight", BindingMode.OneWay));
			header.RowDefinitions.Add(communityLabelRow);
			var communityScrollRow = new RowDefinition();
			communityScrollRow.SetBinding(RowDefinition.HeightProperty, new Binding("CommunityScrollHeight", BindingMode.OneWay));
			header.RowDefinitions.Add(communityScrollRow);
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24d) });
			header.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42d) });

			var communityLabel = new Label();
			Grid.SetRow(communityLabel, 2);
			communityLabel.Margin = new Thickness(16d, 0d);
			communityLabel.FontAttributes = FontAttributes.Bold;
			communityLabel.FontSize = Device.Idiom == TargetIdiom.Tablet ? 21d : 14d;
			communityLabel.HorizontalTextAlignment = TextAlignment.Start;
			communityLabel.LineBreakMode = LineBreakMode.NoWrap;
			communityLabel.Text = "COMMUNITY";
			communityLabel.TextColor = (Color)FindResource("TextLightPrimary");
			communityLabel.VerticalTextAlignment = TextAlignment.Center;
			header.Children.Add(communityLabel);

			var communityChallenges = new CollectionView();
			Grid.SetRow(communityChallenges, 3);
			communityChallenges.BackgroundColor = Color.Transparent;
			communityChallenges.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;
			communityChallenges.SetBinding(ItemsView.ItemsSourceProperty, new Binding("CommunityChallenges", BindingMode.OneWay));
			var communityLayout = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
			communityLayout.ItemSpacing = 12d;
			communityChallenges.ItemsLayout = communityLayout;
			communityChallenges.ItemTemplate = CreateCommunityChallengeTemplate();
			header.Children.Add(communityChallenges);

			var matchesBar = new StackLayout();
			Grid.SetRow(matchesBar, 5);
			matchesBar.Margin = new Thickness(16d, 0d);
			matchesBar.HorizontalOptions = LayoutOptions.Fill;
			matchesBar.Orientation = StackOrientation.Horizontal;

			var matchesLabel = new Label();
			matchesLabel.FontAttributes = FontAttributes.Bold;
			matchesLabel.FontSize = Device.Idiom == TargetIdiom.Tablet ? 21d : 14d;
			matchesLabel.HorizontalOptions = LayoutOptions.Start;
			matchesLabel.HorizontalTextAlignment = TextAlignment.Start;
			matchesLabel.LineBreakMode = LineBreakMode.NoWrap;
			matchesLabel.Text = "MATCHES";
			matchesLabel.TextColor = (Color)FindResource("TextLightPrimary");
			matchesLabel.VerticalTextAlignment = TextAlignment.Center;
			matchesBar.Children.Add(matchesLabel);

			var spacer = new ContentView();
			spacer.HorizontalOptions = LayoutOptions.FillAndExpand;
			matchesBar.Children.Add(spacer);

			materialSwitch = new MaterialSwitch();
			materialSwitch.StyleId = "materialSwitch";
			materialSwitch.ActiveThumbColor = (Color)FindResource("PrimaryMain");
			materialSwitch.ActiveTrackColor = (Color)FindResource("PrimaryLight");
			materialSwitch.HorizontalOptions = LayoutOptions.End;
			materialSwitch.InactiveThumbColor = Color.White;
			materialSwitch.InactiveTrackColor = (Color)FindResource("NeutralsGray3");
			materialSwitch.SetBinding(MaterialSwitch.IsActivatedProperty, new Binding("FollowingOnly", BindingMode.OneWayToSource));
			materialSwitch.VerticalOptions = LayoutOptions.Center;
			matchesBar.Children.Add(materialSwitch);

			var followingOnlyLabel = new Label();
			followingOnlyLabel.FontSize = Device.Idiom == TargetIdiom.Tablet ? 21d : 14d;
			followingOnlyLabel.HorizontalOptions = LayoutOptions.End;
			followingOnlyLabel.HorizontalTextAlignment = TextAlignment.Start;
			followingOnlyLabel.Text = "Following Only";
			followingOnlyLabel.TextColor = (Color)FindResource("TextLightPrimary");
			followingOnlyLabel.VerticalTextAlignment = TextAlignment.Center;
			matchesBar.Children.Add(followingOnlyLabel);

			header.Children.Add(matchesBar);
			collectionView.Header = header;

			collectionView.ItemTemplate = new DataTemplate(new ChallengeCardTemplate().LoadDataTemplate);

			// Footer: empty state and explainer cards
			var footer = new Grid();
			CompressedLayout.SetIsHeadless(footer, true);

			var noMatchesFrame = new Frame();
			noMatchesFrame.Padding = new Thickness(0d);
			noMatchesFrame.BackgroundColor = (Color)FindResource("NeutralsDark1");
			noMatchesFrame.CornerRadius = 10f;
			noMatchesFrame.HorizontalOptions = LayoutOptions.Fill;
			noMatchesFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowNoMatches", BindingMode.OneWay));

			var noMatchesLabel = new Label();
			noMatchesLabel.Margin = new Thickness(18d, 10d, 21d, 10d);
			noMatchesLabel.FontAttributes = FontAttributes.Bold;
			noMatchesLabel.FontFamily = (string)FindResource("Label-Standard-Medium");
			noMatchesLabel.FontSize = Device.Idiom == TargetIdiom.Tablet ? 21d : 14d;
			noMatchesLabel.HorizontalOptions = LayoutOptions.Fill;
			noMatchesLabel.HorizontalTextAlignment = TextAlignment.Start;
			noMatchesLabel.LineBreakMode = LineBreakMode.WordWrap;
			noMatchesLabel.Text = "You have no open Matches. Complete a Punch Track, Class, or Sparring Session and challenge others to beat your score.\n\nMatches sent from other Fighters will appear here.";
			noMatchesLabel.TextColor = (Color)FindResource("TextLightPrimary");
			noMatchesLabel.VerticalTextAlignment = TextAlignment.Start;
			noMatchesFrame.Content = noMatchesLabel;
			footer.Children.Add(noMatchesFrame);

			var explainerFrame = new Frame();
			explainerFrame.Padding = new Thickness(0d);
			explainerFrame.BackgroundColor = (Color)FindResource("NeutralsDark1");
			explainerFrame.CornerRadius = 10f;
			explainerFrame.HorizontalOptions = LayoutOptions.Fill;
			explainerFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowExplainer", BindingMode.OneWay));

			var explainerStack = new StackLayout();

			var explainerTitle = new Label();
			explainerTitle.Margin = new Thickness(18d, 10d, 21d, 0d);
			explainerTitle.FontAttributes = FontAttributes.Bold;
			explainerTitle.FontFamily = (string)FindResource("Label-Standard-Medium");
			explainerTitle.FontSize = Device.Idiom == TargetIdiom.Tablet ? 27d : 18d;
			explainerTitle.HorizontalOptions = LayoutOptions.Fill;
			explainerTitle.HorizontalTextAlignment = TextAlignment.Start;
			explainerTitle.LineBreakMode = LineBreakMode.WordWrap;
			explainerTitle.Text = "Introducing Matches:";
			explainerTitle.TextColor = (Color)FindResource("TextLightPrimary");
			explainerTitle.VerticalTextAlignment = TextAlignment.Start;
			explainerStack.Children.Add(explainerTitle);

			explainer2 = new Label();
			explainer2.StyleId = "explainer2";
			explainer2.Margin = new Thickness(18d, 10d, 21d, 10d);
			explainer2.FontAttributes = FontAttributes.Bold;
			explainer2.FontFamily = (string)FindResource("Label-Standard-Medium");
			explainer2.FontSize = 14d;
			explainer2.HorizontalOptions = LayoutOptions.Fill;
			explainer2.HorizontalTextAlignment = TextAlignment.Start;
			explainer2.LineBreakMode = LineBreakMode.WordWrap;
			explainer2.Text = "Challenge another Fighter to beat your score on a Punch Track, Trainer Led Class, or Sparring Session.\n\nSelect the \"Create a Match\" button on the results screen after completing a piece of content to challenge other Fighters.";
			explainer2.TextColor = (Color)FindResource("TextLightPrimary");
			explainer2.VerticalTextAlignment = TextAlignment.Start;
			explainerStack.Children.Add(explainer2);

			var versusIcon = new Controls.SVGImage();
			versusIcon.Margin = new Thickness(0d, 12d, 0d, 0d);
			versusIcon.HeightRequest = 27d;
			versusIcon.HorizontalOptions = LayoutOptions.Center;
			versusIcon.SetValue(Controls.SVGImage.ResourceIdProperty, "velreza.Images.Controls.VSIcon.svg");
			explainerStack.Children.Add(versusIcon);

			explainer3 = new Label();
			explainer3.StyleId = "explainer3";
			explainer3.FontAttributes = FontAttributes.Bold;
			explainer3.FontFamily = (string)FindResource("Label-Standard-Medium");
			explainer3.FontSize = 14d;
			explainer3.HorizontalOptions = LayoutOptions.Fill;
			explainer3.HorizontalTextAlignment = TextAlignment.Center;
			explainer3.LineBreakMode = LineBreakMode.WordWrap;
			explainer3.Text = "Create a\nMatch";
			explainer3.TextColor = (Color)FindResource("TextLightPrimary");
			explainer3.VerticalTextAlignment = TextAlignment.Start;
			explainerStack.Children.Add(explainer3);

			explainer4 = new Label();
			explainer4.StyleId = "explainer4";
			explainer4.Margin = new Thickness(18d, 10d, 21d, 10d);
			explainer4.FontAttributes = FontAttributes.Bold;
			explainer4.FontFamily = (string)FindResource("Label-Standard-Medium");
			explainer4.FontSize = 14d;
			explainer4.HorizontalOptions = LayoutOptions.Fill;
			explainer4.HorizontalTextAlignment = TextAlignment.Start;
			explainer4.LineBreakMode = LineBreakMode.WordWrap;
			explainer4.SetBinding(Label.TextProperty, new Binding("ExplainerText", BindingMode.OneWay));
			explainer4.TextColor = (Color)FindResource("TextLightPrimary");
			explainer4.VerticalTextAlignment = TextAlignment.Start;
			explainerStack.Children.Add(explainer4);

			explainerFrame.Content = explainerStack;
			footer.Children.Add(explainerFrame);
			collectionView.Footer = footer;

			content.Children.Add(collectionView);
			SetValue(Controls.BottomBarPage.BottomBarPageContentProperty, content);
		}

		private object FindResource(string key)
		{
			// Page resources win over application resources; a key missing from both makes the
			// application indexer throw.
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value;
			return Application.Current.Resources[key];
		}
	}
}
