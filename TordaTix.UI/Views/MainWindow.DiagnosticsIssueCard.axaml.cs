/*
 * Builds, in code rather than markup, the card that shows one diagnostics issue: a title with a
 * remove button, an inline remove confirmation, a numeric limit, interval summaries and columns, a
 * warning and apply actions. Text and visibility come from bindings on three sources. Plain paths
 * read the issue item that is the card's DataContext. ListBinding paths read the DataContext of
 * the nearest ItemsControl ancestor, which holds the commands and shared labels. WindowBinding
 * paths read the window's own view model. The limit box is the only part driven by event handlers:
 * it sends its value to MainWindowViewModel when it loses focus, and Enter forces that loss.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTix.UI.Controls;
using TordaTix.UI.ViewModels;

namespace TordaTix.UI.Views
{
    public partial class MainWindow : Window
    {
        private Control BuildDiagnosticsGroupCard()
        {
            // The bottom margin of 7 spaces out cards stacked one after another, and the
            // "summary-card" class gives the card its style.
            var card = new Border { Margin = new Thickness(0, 0, 0, 7) };
            card.Classes.Add("summary-card");

            var content = new StackPanel { Spacing = 8 };
            card.Child = content;

            // The order of these Add calls is the top-to-bottom order on screen. Each section
            // binds its own visibility, so a section with nothing to show is hidden and takes no
            // space in the StackPanel.
            content.Children.Add(CreateDiagnosticsHeaderRow());
            content.Children.Add(CreateSeparator());
            content.Children.Add(CreateRemoveConfirmationPanel());
            content.Children.Add(CreateDiagnosticsLimitRow());

            var intervalsHeader = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                FontWeight = FontWeight.SemiBold
            };
            // The header and the summary have separate flags, so either one can be shown without
            // the other.
            intervalsHeader.Bind(TextBlock.TextProperty, new Binding("IntervalsHeader"));
            intervalsHeader.Bind(Visual.IsVisibleProperty, new Binding("HasIntervalsHeader"));
            content.Children.Add(intervalsHeader);

            var intervalsSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            intervalsSummary.Bind(TextBlock.TextProperty, new Binding("IntervalsSummary"));
            intervalsSummary.Bind(Visual.IsVisibleProperty, new Binding("HasIntervalsSummary"));
            content.Children.Add(intervalsSummary);

            var columnsHeader = new TextBlock { FontWeight = FontWeight.SemiBold };
            columnsHeader.Bind(TextBlock.TextProperty, new Binding("ColumnsHeader"));
            columnsHeader.Bind(Visual.IsVisibleProperty, new Binding("HasColumns"));
            content.Children.Add(columnsHeader);

            // The ItemsPanel template supplies the horizontal panel, and the ItemTemplate builds
            // one column per DiagnosticsIntervalColumnItemViewModel. The lambda ignores its
            // arguments because the built control reads its item through bindings once the
            // column's DataContext is set.
            var columns = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildDiagnosticsIntervalColumnsPanel()),
                ItemTemplate = new FuncDataTemplate<DiagnosticsIntervalColumnItemViewModel>(
                    (_, _) => BuildDiagnosticsIntervalColumnItem())
            };
            // This uses the same HasColumns flag as the header above, so the header and the
            // columns appear and disappear together.
            columns.Bind(ItemsControl.ItemsSourceProperty, new Binding("Columns"));
            columns.Bind(Visual.IsVisibleProperty, new Binding("HasColumns"));
            content.Children.Add(columns);

            var warning = new TextBlock
            {
                TextDecorations = TextDecorations.Underline,
                TextWrapping = TextWrapping.Wrap
            };
            warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
            warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
            content.Children.Add(warning);

            content.Children.Add(CreateDiagnosticsActionsPanel());

            return card;
        }

        private Control CreateDiagnosticsHeaderRow()
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 9
            };

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            // The command comes from the list's DataContext, while the "Key" parameter comes from
            // this card's item. That lets one shared command tell which issue to remove.
            var removeButton = CreateIconButton(
                HorizontalAlignment.Right,
                "RequestRemoveCommand",
                "Key",
                "IconTrash",
                ListBinding("RemoveText"));
            Grid.SetColumn(removeButton, 1);
            // The item itself decides through CanRemove whether this issue offers removal at all.
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
            header.Children.Add(removeButton);

            return header;
        }

        private Control CreateRemoveConfirmationPanel()
        {
            var confirmation = new StackPanel { Spacing = 8 };
            // The whole panel, including its trailing separator, is shown only while the item's
            // IsRemoveConfirmationVisible is true.
            confirmation.Bind(Visual.IsVisibleProperty, new Binding("IsRemoveConfirmationVisible"));

            var question = new TextBlock { TextWrapping = TextWrapping.Wrap };
            question.Bind(TextBlock.TextProperty, ListBinding("RemoveConfirmationText"));
            confirmation.Children.Add(question);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };

            // The confirm button passes the same item Key as the remove button, so the list
            // command acts on the issue that asked for confirmation.
            buttons.Children.Add(CreateIconButton(
                HorizontalAlignment.Left,
                "ConfirmRemoveCommand",
                "Key",
                "IconTrash",
                ListBinding("ConfirmRemoveText")));

            // The cancel button is built by hand because it has no icon and no parameter. It gets
            // the "segment" class but not the compact one.
            var cancelButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            cancelButton.Classes.Add("segment");
            cancelButton.Bind(Button.CommandProperty, ListBinding("CancelRemoveCommand"));
            var cancelText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            cancelText.Bind(TextBlock.TextProperty, ListBinding("CancelText"));
            cancelButton.Content = cancelText;
            buttons.Children.Add(cancelButton);

            confirmation.Children.Add(buttons);
            confirmation.Children.Add(CreateSeparator());

            return confirmation;
        }

        private Control CreateDiagnosticsLimitRow()
        {
            var limitRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
                ColumnSpacing = 7
            };
            limitRow.Bind(Visual.IsVisibleProperty, new Binding("IsLimitVisible"));

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, ListBinding("LimitLabel"));
            limitRow.Children.Add(label);

            // The box's Minimum and Maximum are set to 1 and 500.
            var input = new NumericTextBox
            {
                Minimum = 1,
                Maximum = 500
            };
            Grid.SetColumn(input, 1);
            input.Classes.Add("slider-input");
            input.Classes.Add("range-part-input");
            // Besides the Value binding to the item's Limit, these two handlers send the edited
            // value on to the window's view model.
            input.KeyDown += OnDiagnosticsLimitInputKeyDown;
            input.LostFocus += OnDiagnosticsLimitInputLostFocus;
            input.Bind(NumericTextBox.ValueProperty, new Binding("Limit"));
            limitRow.Children.Add(input);

            var unit = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(unit, 2);
            unit.Bind(TextBlock.TextProperty, ListBinding("LimitUnitText"));
            limitRow.Children.Add(unit);

            return limitRow;
        }

        /// <summary>
        /// Columns sit side by side, in the ascending order the view model gives them.
        /// </summary>
        private static Panel BuildDiagnosticsIntervalColumnsPanel()
        {
            // The 14-unit spacing keeps adjacent columns of values visually apart.
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        }

        /// <summary>
        /// One column: its interval values stacked top to bottom.
        /// </summary>
        private static Control BuildDiagnosticsIntervalColumnItem()
        {
            var values = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<DiagnosticsIntervalValueItemViewModel>((_, _) =>
                {
                    // The reduced opacity sets the values below the semibold headers.
                    var text = new TextBlock { Opacity = 0.72 };
                    text.Bind(TextBlock.TextProperty, new Binding("Text"));
                    return text;
                })
            };
            // "Values" is read from the column item, not from the issue item.
            values.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
            return values;
        }

        /// <summary>
        /// The box commits its text only when it loses focus, so Enter moves the focus away and the
        /// lost-focus handler passes the limit on.
        /// </summary>
        private void OnDiagnosticsLimitInputKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Clearing focus raises LostFocus on the box, and that handler sends the limit. If the
            // window has no FocusManager, Enter is still marked handled but nothing is sent.
            FocusManager?.ClearFocus();
            // Marking the event handled stops Enter from bubbling further up the visual tree.
            e.Handled = true;
        }

        private void OnDiagnosticsLimitInputLostFocus(object? sender, RoutedEventArgs e)
        {
            // Both tests must pass. The box's inherited DataContext must be the issue item, and
            // the window's DataContext must be MainWindowViewModel. If either fails, the edit goes
            // nowhere.
            if (sender is NumericTextBox { DataContext: DiagnosticsIssueItemViewModel item } input &&
                DataContext is MainWindowViewModel viewModel)
            {
                // The value is rounded and then cast to int, so 12.6 becomes 13. Math.Round rounds
                // halves to even by default, so 12.5 becomes 12.
                viewModel.SetDiagnosticsIssueCollectionLimit(item.Key, (int)Math.Round(input.Value));
            }
        }

        private Control CreateDiagnosticsActionsPanel()
        {
            var actions = new StackPanel { Spacing = 8 };
            // The whole block, starting with its own separator, hides when the item has no
            // actions.
            actions.Bind(Visual.IsVisibleProperty, new Binding("IsActionsVisible"));

            actions.Children.Add(CreateSeparator());

            var header = new TextBlock { FontWeight = FontWeight.SemiBold };
            // The header and the apply hint come from the window view model, so every card shows
            // the same wording.
            header.Bind(TextBlock.TextProperty, WindowBinding("ActionsHeader"));
            actions.Children.Add(header);

            // The primary and secondary hint rows share one builder, and each row hides on its own
            // flag.
            actions.Children.Add(CreateActionHintRow("IsPrimaryActionVisible", "PrimaryActionText"));
            actions.Children.Add(CreateActionHintRow("IsSecondaryActionVisible", "SecondaryActionText"));

            var applyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            applyRow.Bind(Visual.IsVisibleProperty, new Binding("HasApplyActions"));

            // Both apply buttons bind the same ApplyCommand from the list's DataContext. They
            // differ only in the parameter and label taken from the item, and each hides on its
            // own CanApply flag.
            var applyPrimary = CreateIconButton(
                HorizontalAlignment.Left,
                "ApplyCommand",
                "PrimaryApplyParameter",
                "IconApply",
                new Binding("PrimaryApplyText"));
            applyPrimary.Bind(Visual.IsVisibleProperty, new Binding("CanApplyPrimary"));
            applyRow.Children.Add(applyPrimary);

            var applySecondary = CreateIconButton(
                HorizontalAlignment.Left,
                "ApplyCommand",
                "SecondaryApplyParameter",
                "IconApply",
                new Binding("SecondaryApplyText"));
            applySecondary.Bind(Visual.IsVisibleProperty, new Binding("CanApplySecondary"));
            applyRow.Children.Add(applySecondary);

            actions.Children.Add(applyRow);

            var hint = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.68,
                TextWrapping = TextWrapping.Wrap
            };
            hint.Bind(TextBlock.TextProperty, WindowBinding("ApplyHint"));
            // The hint shares HasApplyActions with applyRow, so it appears only together with the
            // buttons it explains.
            hint.Bind(Visual.IsVisibleProperty, new Binding("HasApplyActions"));
            actions.Children.Add(hint);

            return actions;
        }

        /// <summary>
        /// Both paths are resolved against the card's issue item.
        /// </summary>
        private Control CreateActionHintRow(string visibilityPath, string textPath)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            row.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

            row.Children.Add(CreateInfoBadge());

            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            row.Children.Add(text);

            return row;
        }

        private Border CreateInfoBadge()
        {
            // Top alignment keeps the badge beside the first line when the hint text wraps.
            var badge = new Border { VerticalAlignment = VerticalAlignment.Top };
            badge.Classes.Add("info-badge");
            // The tooltip text is the same for every card, so it is bound to the window view
            // model.
            badge.Bind(ToolTip.TipProperty, WindowBinding("ActionHintTooltip"));
            badge.Child = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Text = "?"
            };
            return badge;
        }

        private Button CreateIconButton(
            HorizontalAlignment alignment,
            string commandPath,
            string parameterPath,
            string iconKey,
            IBinding text)
        {
            var button = new Button { HorizontalAlignment = alignment };
            button.Classes.Add("segment");
            button.Classes.Add("diagnostics-compact");
            // The command is found through the ancestor ItemsControl's DataContext. The parameter
            // is read from the button's own inherited DataContext, the issue item.
            button.Bind(Button.CommandProperty, ListBinding(commandPath));
            button.Bind(Button.CommandParameterProperty, new Binding(parameterPath));
            button.Content = CreateIconContent(iconKey, text);
            return button;
        }

        private Control CreateIconContent(string iconKey, IBinding text)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // FindResource searches from the window. With the "as Geometry" cast, a missing key or
            // a non-geometry resource leaves Data null and the icon blank instead of throwing.
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Width = 12,
                Height = 12,
                Data = this.FindResource(iconKey) as Geometry,
                Stretch = Stretch.Uniform
            };
            // The fill follows the enclosing Button's Foreground, so the icon changes colour with
            // the label across the button's styled states.
            icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button)
                }
            });
            panel.Children.Add(icon);

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, text);
            panel.Children.Add(label);

            return panel;
        }

        private static Border CreateSeparator()
        {
            var separator = new Border { Height = 1 };
            // GetResourceObservable resolves StrokeBrush from the separator's place in the tree
            // once it is attached. It pushes a new brush whenever that resource changes.
            separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("StrokeBrush"));
            return separator;
        }

        private static Binding ListBinding(string path)
        {
            // The "DataContext." prefix is needed because the binding source is the ItemsControl
            // control, not its data. For controls in the card body, the nearest ItemsControl
            // ancestor is the list holding the cards. Inside the columns template, the nearest one
            // would be the columns control, which has a different context.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }

        private Binding WindowBinding(string path)
        {
            // With Source set to the window, the path follows whatever DataContext the window
            // holds at any moment.
            return new Binding("DataContext." + path) { Source = this };
        }
    }
}
