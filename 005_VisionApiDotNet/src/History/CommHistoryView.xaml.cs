/*
 * Records communication history items in a list, lets the user edit, reorder, delete, import and
 * export them, and replays them through CommMarshalObject. AddItem queues incoming items under a
 * lock while no replay runs, and updateTimer drains that queue on the UI thread every 200 ms into
 * AddItemCore. AddItemCore merges matching Start/End pairs and trims the list to
 * MaxHistoryItemCount. A replay starts in StartRun, and each runTimer tick calls Run, which paces
 * sends by a fixed gap or by scaled original timing and records the row in processingItemIndex.
 * The next item reaching AddItemCore replaces that row, clears the index and, during a replay,
 * sends the following item at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using VisionApiDotNet.Common;
using VisionApiDotNet.Operation;

namespace VisionApiDotNet.History
{
	/// <summary>
	/// CommHistoryView.xaml の相互作用ロジック
	/// </summary>
	public partial class CommHistoryView : UserControl
	{
		/// <summary>
		/// Run calls Process on this without a null check, so it must be assigned before any
		/// replay; UpdateControllerLogCallbackSubscribe skips the call when it is null.
		/// </summary>
		public ICommMarshalObject CommMarshalObject { get; set; } 

		/// <summary>
		/// While this is false, AddItemCore drops every item passed with checkIsDisplay set to
		/// true, but still matches responses to a replayed row.
		/// </summary>
		public bool IsDisplayHistory
		{
			get => this.isDisplayHistory;
			set
			{
				this.isDisplayHistory = value;
				this.DisplayHistoryCheckBox.IsChecked = this.isDisplayHistory;
				this.MaxHistoryItemCountTextBox.IsEnabled = this.isDisplayHistory;
			}
		}
		private bool isDisplayHistory = false;

		/// <summary>
		/// AddItemCore removes rows from the front until Count is at most this value; with 10000,
		/// adding a 10001st row removes row 0. The cap is applied only when an item is added
		/// through the normal recording path.
		/// </summary>
		public int MaxHistoryItemCount
		{
			get => this.maxHistoryItemCount;
			set
			{
				this.maxHistoryItemCount = value;
				this.MaxHistoryItemCountTextBox.Text = value.ToString(CultureInfo.CurrentCulture);
			}
		}
		private int maxHistoryItemCount = 10000;

		public bool IsEnableControllerLog
		{
			get => this.isEnableControllerLog;
			set
			{
				this.isEnableControllerLog = value;
				this.ControllerLogEnableCheckBox.IsChecked = this.isEnableControllerLog;
			}
		}
		private bool isEnableControllerLog = false;

		/// <summary>
		/// When true, the checkbox is hidden and IsEnabledControllerLogActually returns false
		/// whatever the other two flags say.
		/// </summary>
		public bool IsControllerLogForceDisable
		{
			get => this.isControllerLogForceDisable;
			set
			{ 
				this.isControllerLogForceDisable = value;
				this.ControllerLogEnableCheckBox.Visibility = (value) ? Visibility.Collapsed : Visibility.Visible;
			}
		}
		private bool isControllerLogForceDisable = false;

		/// <summary>
		/// A null IsChecked reads as fixed-interval mode; the setter only ever checks one of the
		/// two radio buttons.
		/// </summary>
		public bool IsFixedInterval
		{
			get => this.RunFixedIntervalRadioButton.IsChecked ?? true;
			set
			{
				if (value)
				{
					this.RunFixedIntervalRadioButton.IsChecked = true;
				}
				else
				{
					this.RunNSpeedRadioButton.IsChecked = true;
				}
			}
		}

		/// <summary>
		/// Parsed from the text box on every read: text that does not parse gives 10 and negative
		/// values clamp to 0, so "-5" reads as 0 and "abc" reads as 10.
		/// </summary>
		public int RunInterval
		{
			get
			{
				if (!int.TryParse(this.RunIntervalTextBox.Text, out var interval))
				{
					return 10;
				}

				return Math.Max(interval, 0);
			}
			set
			{
				this.RunIntervalTextBox.Text = Math.Max(value, 0).ToString("D");
			}
		}

		/// <summary>
		/// The 0.001 floor keeps Run's check "elapsed * speed &lt; gap" from staying true forever,
		/// which a speed of 0 would cause for any positive gap. "2.5" reads as 2.5 and is written
		/// back as "2.500".
		/// </summary>
		public double RunNSpeed
		{
			get
			{
				if (!double.TryParse(this.RunSpeedTextBox.Text, out var speed))
				{
					return 1.0;
				}

				return Math.Max(speed, 0.001);
			}
			set
			{
				this.RunSpeedTextBox.Text = Math.Max(value, 0.001).ToString("F3");
			}
		}

		/// <summary>
		/// Caps each gap between consecutive rows when SetRunDateTime builds an N-speed schedule;
		/// text that does not parse gives 10000.
		/// </summary>
		public int MaxRunInterval
		{
			get
			{
				if (!int.TryParse(this.MaxRunIntervalTextBox.Text, out var interval))
				{
					return 10000;
				}

				return Math.Max(interval, 0);
			}
			set
			{
				this.MaxRunIntervalTextBox.Text = Math.Max(value, 0).ToString("D");
			}
		}

		public bool IsExcludeGetLog
		{
			get => this.isExcludeGetLog;
			set
			{
				this.isExcludeGetLog = value;
				this.ExcludeGetLogCheckBox.IsChecked = this.isExcludeGetLog;
			}
		}
		private bool isExcludeGetLog = false;

		/// <summary>
		/// Used as the owner of every dialog and message box opened here.
		/// </summary>
		private static Window ParentWindow => Application.Current.MainWindow;

		/// <summary>
		/// A value of -1 means no replayed request is waiting for its response; any index at or
		/// above 0 is the row that the next arriving item will replace.
		/// </summary>
		private bool IsProcessing => 0 <= this.processingItemIndex;

		public CommHistoryItemCollection Items { get; } = new CommHistoryItemCollection();
		/// <summary>
		/// Runs for the control's whole lifetime and moves queued items into Items on the UI
		/// thread.
		/// </summary>
		private readonly DispatcherTimer updateTimer = new DispatcherTimer(DispatcherPriority.DataBind);
		/// <summary>
		/// Each entry holds an item and its checkIsDisplay flag until the next updateTimer tick; it
		/// is only touched under pendingItemsLockObject.
		/// </summary>
		private readonly List<Tuple<CommHistoryItem, bool>> pendingItems = new List<Tuple<CommHistoryItem, bool>>();
		private readonly object pendingItemsLockObject = new object();

		public FilePathHistory FolderPathHistory { get; } = new FilePathHistory();

		/// <summary>
		/// Started only by StartRun, with a 1 ms interval, so the pacing checks in Run are made as
		/// often as the dispatcher allows.
		/// </summary>
		private readonly DispatcherTimer runTimer = new DispatcherTimer(DispatcherPriority.Normal);
		private int processingItemIndex = -1;
		/// <summary>
		/// DateTime.MinValue marks that no command has been sent yet in this run. The first sent
		/// command sets it to that command's CallDateTime, and StartRun resets it.
		/// </summary>
		private DateTime startDateTime = DateTime.MinValue;
		/// <summary>
		/// In fixed-interval mode it measures the time since the last send; in N-speed mode it
		/// measures the time since the first send of the run.
		/// </summary>
		private readonly Stopwatch runStopwatch = new Stopwatch();

		/// <summary>
		/// Run and SetRunDateTime read these copies, which StartRun captures, rather than
		/// re-parsing the text boxes on each tick.
		/// </summary>
		private int runInterval = 5;
		private double runNSpeed = 1.0;
		private int maxRunInterval = 10000;

		/// <summary>
		/// While set, Items_CollectionChanged does not scroll to each added row; bulk paths set it
		/// and then scroll once themselves.
		/// </summary>
		private bool isUpdatingItems = false;
		/// <summary>
		/// While set, AddItemCore discards every incoming item.
		/// </summary>
		private bool isEditingPackageId = false;

		public CommHistoryView()
		{
			// With DataContext set to the control itself, XAML bindings resolve against its own
			// properties such as Items.
			this.DataContext = this;
			this.InitializeComponent();

			// isRunning is still false here, so the run and edit controls start enabled and only
			// the Stop button is disabled.
			this.UpdateControlStatus();

			this.updateTimer.Interval = TimeSpan.FromMilliseconds(200);
			this.updateTimer.Tick += this.updateTimer_Tick;
			this.updateTimer.Start();

			this.runTimer.Interval = TimeSpan.FromMilliseconds(1);
			this.runTimer.Tick += this.runTimer_Tick;

			this.Items.CollectionChanged += this.Items_CollectionChanged;
		}

		/// <summary>
		/// During a replay, each item goes straight to the dispatcher so a response can reach
		/// AddItemCore and move the replay on without waiting up to 200 ms. Otherwise items are
		/// batched in pendingItems for updateTimer_Tick.
		/// </summary>
		public void AddItem(CommHistoryItem item, bool checkIsDisplay = true)
		{
			if (this.isRunning)
			{
				this.Dispatcher.BeginInvoke(new Action(()=> { this.AddItemCore(item, checkIsDisplay); }));
			}
			else
			{
				// updateTimer_Tick copies and clears this list under the same lock, so an item
				// added concurrently lands in either the current batch or the next one, never in
				// neither.
				lock (this.pendingItemsLockObject)
				{
					this.pendingItems.Add(new Tuple<CommHistoryItem, bool>(item, checkIsDisplay));
				}
			}
		}

		/// <summary>
		/// Filters the item first (package-id editing, replay-time events, excluded GETs). It then
		/// treats the item either as the answer to the replayed row or as a new history entry.
		/// </summary>
		private void AddItemCore(CommHistoryItem item, bool checkIsDisplay)
		{
			if (this.isEditingPackageId)
			{
				return;
			}
			// During a replay, Event and Message items are dropped; otherwise the branch below
			// would take them as the response to the row in flight and clear processingItemIndex.
			if (this.isRunning)
			{
				if (item.Kind == CommHistoryKind.Event || item.Kind == CommHistoryKind.Message)
				{
					return;
				}
			}
			if (this.IsExcludeGetLog)
			{
				if (this.isGetRequest(item.Request?.Header))
				{
					return;
				}
			}
			// Keeps the dispatcher from running other queued work, such as a runTimer tick, while
			// Items is being changed.
			using (this.Dispatcher.DisableProcessing())
			{
				if (this.IsProcessing)
				{
					if (this.processingItemIndex < this.Items.Count)
					{
						// A CommandStart replaces the row but returns before the index is cleared,
						// so the wait continues until the matching end item arrives.
						if (item.Kind == CommHistoryKind.CommandStart)
						{
							this.Items[this.processingItemIndex] = item;
							return;
						}
						else if (item.Kind == CommHistoryKind.CommandEnd)
						{
							// The merged row keeps the replayed row's CallDateTime and takes its
							// duration from the end item.
							this.Items[this.processingItemIndex] = new CommHistoryItem(CommHistoryKind.Command, this.Items[this.processingItemIndex].CallDateTime, item.DurationMilliseconds, item);
						}
						else
						{
							this.Items[this.processingItemIndex] = item;
						}
					}
					// Clearing the index ends the wait for this response. While a replay runs, Run() here
					// moves it on as soon as the response arrives, without waiting for the next runTimer tick.
					this.processingItemIndex = -1;
					if (this.isRunning)
					{
						this.Run();
					}
				}
				else
				{
					// checkIsDisplay set to false lets a caller add an item even when history
					// display is off.
					if (checkIsDisplay)
					{
						if (!this.isDisplayHistory)
						{
							return;
						}
					}

					// A CommandStart or ControlStart row followed by its End with the same
					// SerialNum collapses into one row. A SerialNum of -1 never pairs.
					bool isConnect = false;
					if (0 < this.Items.Count)
					{
						var end = this.Items[this.Items.Count - 1];
						if ((end.Kind == CommHistoryKind.CommandStart && item.Kind == CommHistoryKind.CommandEnd) ||
							(end.Kind == CommHistoryKind.ControlStart && item.Kind == CommHistoryKind.ControlEnd))
						{
							if (end.SerialNum != -1 && end.SerialNum == item.SerialNum)
							{
								isConnect = true;
							}
						}
					}

					if (isConnect)
					{
						CommHistoryKind kind = CommHistoryKind.Command;
						DateTime callDateTime = this.Items[this.Items.Count - 1].CallDateTime;
						double duration = item.DurationMilliseconds;
						if (item.Kind == CommHistoryKind.CommandEnd)
						{
							kind = CommHistoryKind.Command;
						}
						else if (item.Kind == CommHistoryKind.ControlEnd)
						{
							// For controls the duration comes from the two timestamps; for
							// example, a start at 12:00:00.000 and an end at 12:00:00.250 give 250
							// ms.
							kind = CommHistoryKind.Control;
							duration = (item.CallDateTime - callDateTime).TotalMilliseconds;
						}
						this.Items[this.Items.Count - 1] = new CommHistoryItem(kind, callDateTime, duration, item);
					}
					else
					{
						this.Items.Add(item);
					}
					while (this.MaxHistoryItemCount < this.Items.Count)
					{
						this.Items.RemoveAt(0);
					}
				}
			}
		}

		/// <summary>
		/// Only single additions scroll the list, to the last new row. Every other known action is
		/// ignored, and an unknown action throws.
		/// </summary>
		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					if (!this.isUpdatingItems)
					{
						this.HistoryListView.ScrollIntoView(e.NewItems[e.NewItems.Count - 1]);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					break;
				case NotifyCollectionChangedAction.Replace:
					break;
				case NotifyCollectionChangedAction.Move:
					break;
				case NotifyCollectionChangedAction.Reset:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Drains the queue in one batch. The timer is stopped while it works and restarted in
		/// finally, so ticks never overlap.
		/// </summary>
		private void updateTimer_Tick(object sender, EventArgs e)
		{
			Tuple<CommHistoryItem, bool>[] items;
			lock (this.pendingItemsLockObject)
			{
				// The lock is held only for the copy and clear; the slower AddItemCore calls run
				// outside it.
				items = this.pendingItems.ToArray();
				this.pendingItems.Clear();
			}
			if (items.Length == 0)
			{
				return;
			}

			try
			{
				this.updateTimer.Stop();
				this.isUpdatingItems = true;

				using (this.Dispatcher.DisableProcessing())
				{ 
					foreach (var item in items) 
					{
						this.AddItemCore(item.Item1, item.Item2);
					}
				}
				if (this.isDisplayHistory)
				{
					if (0 < this.HistoryListView.Items.Count)
					{
						this.HistoryListView.ScrollIntoView(this.HistoryListView.Items[this.HistoryListView.Items.Count - 1]);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				this.isUpdatingItems = false;
				this.updateTimer.Start();
			}
		}

		/// <summary>
		/// Prefills the dialog from the selected row and, when confirmed, inserts the new command
		/// right after it. With no selection and 5 rows, index becomes 4 and the row goes to 5;
		/// with an empty list it goes to 0.
		/// </summary>
		private void AddButton_Click(object sender, RoutedEventArgs e)
		{
			CommHistoryItem onCurrent = null;
			int index = this.HistoryListView.SelectedIndex;
			if (0 <= index && index < this.Items.Count)
			{
				onCurrent = this.Items[index];
			}

			var window = new EditRequestWindow();
			window.Owner = CommHistoryView.ParentWindow;
			if (onCurrent != null)
			{
				window.RequestHeader = onCurrent.Request?.Header;
				window.RequestBody = onCurrent.Request?.Body;
				window.ShowResponse(onCurrent.Response);
			}
			if (!(window.ShowDialog() ?? false))
			{
				return;
			}
			if (index < 0)
			{
				index = this.Items.Count - 1;
			}
			int insertIndex = index + 1;
			this.Items.Insert(insertIndex, new CommHistoryItem(CommHistoryKind.Command, new CommRequestObject() { Header = window.RequestHeader, Body = window.RequestBody }, new CommResponseObject(), DateTime.Now, 0.0, 0, string.Empty, -1));
			this.HistoryListView.SelectedIndex = insertIndex;
		}

		/// <summary>
		/// Replaces the selected row with the edited request, keeping its Kind but starting with an
		/// empty response object.
		/// </summary>
		private void EditButton_Click(object sender, RoutedEventArgs e)
		{
			int index = this.HistoryListView.SelectedIndex;
			if (index < 0 || this.Items.Count <= index)
			{
				return;
			}
			var onCurrent = this.Items[index];
			var window = new EditRequestWindow();
			window.Owner = CommHistoryView.ParentWindow;
			window.RequestHeader = onCurrent.Request?.Header;
			window.RequestBody = onCurrent.Request?.Body;
			window.ShowResponse(onCurrent.Response);
			if (!(window.ShowDialog() ?? false))
			{
				return;
			}
			this.Items[index] = new CommHistoryItem(onCurrent.Kind, new CommRequestObject() { Header = window.RequestHeader, Body = window.RequestBody }, new CommResponseObject(), DateTime.Now, 0.0, 0, string.Empty, -1);
			this.HistoryListView.SelectedIndex = index;
		}

		/// <summary>
		/// Swaps the selected row with the one above; the first row stays put.
		/// </summary>
		private void MoveUpButton_Click(object sender, RoutedEventArgs e)
		{
			int index = this.HistoryListView.SelectedIndex;
			if (index < 0)
			{
				return;
			}
			int newIndex = index - 1;
			if (newIndex < 0)
			{
				return;
			}
			this.Items.Move(index, newIndex);
		}
		/// <summary>
		/// Swaps the selected row with the one below; the last row stays put.
		/// </summary>
		private void MoveDownButton_Click(object sender, RoutedEventArgs e)
		{
			int index = this.HistoryListView.SelectedIndex;
			if (index < 0)
			{
				return;
			}
			int newIndex = index + 1;
			if (this.Items.Count <= newIndex)
			{
				return;
			}
			this.Items.Move(index, newIndex);
		}

		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			var selectedItems = this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().ToArray();
			this.DeleteItems(selectedItems);
		}

		private void ClearButton_Click(object sender, RoutedEventArgs e)
		{
			// The default button is No, so Enter alone does not clear the list.
			if (MessageBox.Show("履歴を全削除します。よろしいですか？", String.Empty, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes)
			{
				this.Items.Clear();
			}
		}

		private void ClearMenuButton_Click(object sender, RoutedEventArgs e)
		{
			this.ClearMenuButton.ContextMenu.IsOpen = true;
		}

		/// <summary>
		/// A null header gives false, because a null Method never equals GET.
		/// </summary>
		private bool isGetRequest(CommRequestHeaderObject requestHeader)
		{
			return (requestHeader?.Method == CommMethod.GET);
		}

		private void ClearButton_DeleteGetMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var items = this.HistoryListView.Items.OfType<CommHistoryItem>().Where(i => this.isGetRequest(i.Request?.Header)).ToArray();
			this.DeleteItems(items);
		}

		/// <summary>
		/// Matches only POST requests whose Api is lock_view_result or unlock_view_result.
		/// </summary>
		private bool isPostViewLockUnlockRequest(CommRequestHeaderObject requestHeader)
		{
			if (requestHeader?.Method == CommMethod.POST)
			{
				if (requestHeader?.Api == "lock_view_result" || requestHeader?.Api == "unlock_view_result")
				{
					return true;
				}
			}
			return false;
		}

		private bool isPostCheckRequest(CommRequestHeaderObject requestHeader)
		{
			if (requestHeader?.Method == CommMethod.POST)
			{
				if (requestHeader?.Api == "check")
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Groups GET, view lock/unlock and check requests, so the menu item below can remove them
		/// all in one pass.
		/// </summary>
		private bool isUpdateViewRelateRequest(CommRequestHeaderObject requestHeader)
		{
			return (this.isGetRequest(requestHeader) || this.isPostViewLockUnlockRequest(requestHeader) || this.isPostCheckRequest(requestHeader));
		}

		private void ClearButton_DeleteUpdateViewRelateMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var items = this.HistoryListView.Items.OfType<CommHistoryItem>().Where(i => this.isUpdateViewRelateRequest(i.Request?.Header)).ToArray();
			this.DeleteItems(items);
		}

		/// <summary>
		/// Removes the given rows and keeps the selection on the same surviving row. With the
		/// selection at 5 and rows 2 and 7 deleted, row 2 lowers it to 4. Row 7 has then moved to
		/// 6, which is not below 4, so row 4 ends up selected, the row that was at 5.
		/// </summary>
		private void DeleteItems(CommHistoryItem[] selectedItems)
		{
			if (selectedItems.Length == 0)
			{
				return;
			}
			try
			{
				this.isUpdatingItems = true;

				var index = this.HistoryListView.SelectedIndex;
				foreach (var selected in selectedItems)
				{
					if (this.HistoryListView.Items.IndexOf(selected) < index)
					{
						index--;
					}
					this.Items.Remove(selected);
				}
				if (0 <= index)
				{
					this.HistoryListView.SelectedIndex = index;
					this.HistoryListView.ScrollIntoView(this.HistoryListView.SelectedItem);
				}
			}
			finally
			{
				this.isUpdatingItems = false;
			}
		}

		private void HistoryListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			this.EditButton_Click(sender, e);
		}

		/// <summary>
		/// These handlers write the backing field directly; going through the property setter would
		/// set IsChecked again.
		/// </summary>
		private void ExcludeGetLogCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			this.isExcludeGetLog = true;
		}
		private void ExcludeGetLogCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			this.isExcludeGetLog = false;
		}

		/// <summary>
		/// Turning display on also enables the controller-log checkbox and re-evaluates whether the
		/// controller callback should run.
		/// </summary>
		private void DisplayHistoryCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			this.isDisplayHistory = true;

			this.MaxHistoryItemCountTextBox.IsEnabled = true;
			this.ControllerLogEnableCheckBox.IsEnabled = true;

			this.UpdateControllerLogCallbackSubscribe();
		}
		private void DisplayHistoryCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			this.isDisplayHistory = false;

			this.MaxHistoryItemCountTextBox.IsEnabled = false;
			this.ControllerLogEnableCheckBox.IsEnabled = false;

			this.UpdateControllerLogCallbackSubscribe();
		}
		/// <summary>
		/// Text that is empty or not an integer leaves the current cap unchanged. A new cap takes
		/// effect on the next added row, not immediately.
		/// </summary>
		private void MaxHistoryItemCountTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (String.IsNullOrEmpty(this.MaxHistoryItemCountTextBox.Text))
			{
				return;
			}
			if (!int.TryParse(this.MaxHistoryItemCountTextBox.Text, out var count))
			{
				return;
			}
			this.MaxHistoryItemCount = count;
			this.MaxHistoryItemCountTextBox.Text = count.ToString(CultureInfo.CurrentCulture);
		}

		private void ControllerLogEnableCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			this.isEnableControllerLog = true;
			this.UpdateControllerLogCallbackSubscribe();
		}
		private void ControllerLogEnableCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			this.isEnableControllerLog = false;
			this.UpdateControllerLogCallbackSubscribe();
		}

		/// <summary>
		/// Controller logging is active only when history display is on, it is not force-disabled,
		/// and its own checkbox is checked.
		/// </summary>
		private bool IsEnabledControllerLogActually()
		{
			if (!this.IsDisplayHistory)
			{
				return false;
			}
			if (this.IsControllerLogForceDisable)
			{
				return false;
			}
			if (!this.IsEnableControllerLog)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Pushes the combined flag to the marshal object and does nothing when no marshal object
		/// is assigned.
		/// </summary>
		public void UpdateControllerLogCallbackSubscribe()
		{
			var isEnabled = this.IsEnabledControllerLogActually();
			this.CommMarshalObject?.UpdateVeControllerCallBackExecuteFlag(isEnabled);
		}

		/// <summary>
		/// Sends one row through Run(int) without starting runTimer. Because isRunning stays false,
		/// the response comes back through the pending queue and still replaces that row. The
		/// selection then moves to the next row, or stays on the last one.
		/// </summary>
		private void RunSelectedOnlyButton_Click(object sender, RoutedEventArgs e)
		{
			int onCurrent = this.HistoryListView.SelectedIndex;
			if (onCurrent < 0)
			{
				return;
			}
			this.Run(onCurrent);

			int next = onCurrent + 1;
			this.HistoryListView.SelectedIndex = ((next < this.HistoryListView.Items.Count) ? next : onCurrent);
			this.HistoryListView.ScrollIntoView(this.HistoryListView.SelectedItem);
		}
		private void RunFromSelectedButton_Click(object sender, RoutedEventArgs e)
		{
			int onCurrent = this.HistoryListView.SelectedIndex;
			if (onCurrent < 0)
			{
				return;
			}
			this.StartRun(onCurrent);
		}
		private void RunFromFirstButton_Click(object sender, RoutedEventArgs e)
		{
			if (this.HistoryListView.Items.Count <= 0)
			{
				return;
			}
			this.StartRun(0);
		}
		private void StopRunButton_Click(object sender, RoutedEventArgs e)
		{
			this.StopRun();
		}

		/// <summary>
		/// Typing in a timing box switches to the mode that box belongs to; MaxRunInterval applies
		/// only in N-speed mode.
		/// </summary>
		private void RunIntervalTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			this.RunFixedIntervalRadioButton.IsChecked = true;
		}
		private void RunSpeedTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			this.RunNSpeedRadioButton.IsChecked = true;
		}
		private void SetRun1SpeedButton_Click(object sender, RoutedEventArgs e)
		{
			this.RunNSpeed = 1.0;
			this.RunNSpeedRadioButton.IsChecked = true;
		}
		private void MaxRunIntervalTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			this.RunNSpeedRadioButton.IsChecked = true;
		}

		/// <summary>
		/// During a replay everything that could change Items or the timing settings is disabled,
		/// leaving only Stop active.
		/// </summary>
		private void UpdateControlStatus()
		{
			this.DeleteButton.IsEnabled = !this.isRunning;
			this.ClearButton.IsEnabled = !this.isRunning;
			this.RunSelectedOnlyButton.IsEnabled = !this.isRunning;
			this.RunFromSelectedButton.IsEnabled = !this.isRunning;
			this.RunFromFirstButton.IsEnabled = !this.isRunning;
			this.StopRunButton.IsEnabled = this.isRunning;
			this.RunFixedIntervalRadioButton.IsEnabled = !this.isRunning;
			this.RunIntervalTextBox.IsEnabled = !this.isRunning;
			this.RunNSpeedRadioButton.IsEnabled = !this.isRunning;
			this.RunSpeedTextBox.IsEnabled = !this.isRunning;
			this.SetRun1SpeedButton.IsEnabled = !this.isRunning;
			this.MaxRunIntervalTextBox.IsEnabled = !this.isRunning;
			this.ImportButton.IsEnabled = !this.isRunning;
			this.ExportButton.IsEnabled = !this.isRunning;

			this.DisplayHistoryCheckBox.IsEnabled = !this.isRunning;

			this.HistoryFolderComboBox.IsEnabled = !this.isRunning;
			this.HistoryFolderButton.IsEnabled = !this.isRunning;
			this.UpdateFileButton.IsEnabled = !this.isRunning;
			this.HistoryFileComboBox.IsEnabled = !this.isRunning;
			this.ImportFromHistoryFileButton.IsEnabled = !this.isRunning;
			this.NotEditRunFromHistoryFileButton.IsEnabled = !this.isRunning;
			this.EditRunFromHistoryFileButton.IsEnabled = !this.isRunning;
		}

		/// <summary>
		/// Each read-then-write pair normalises its text box to the value actually used; for
		/// example, "abc" in the interval box becomes 10 and the box then shows "10".
		/// </summary>
		private void StartRun(int startIndex)
		{
			this.nextRunItemIndex = startIndex;
			this.processingItemIndex = -1;
			this.startDateTime = DateTime.MinValue;
			this.runInterval = this.RunInterval;
			this.RunInterval = this.runInterval;
			this.runNSpeed = this.RunNSpeed;
			this.RunNSpeed = this.runNSpeed;
			this.maxRunInterval = this.MaxRunInterval;
			this.MaxRunInterval = this.maxRunInterval;
			this.isRunning = true;
			this.runTimer.Start();
			this.UpdateControlStatus();
		}

		private void StopRun()
		{
			this.isRunning = false;
			this.runTimer.Stop();
			this.UpdateControlStatus();
		}

		/// <summary>
		/// The tick does nothing while a response is awaited. When Run calls StopRun, isRunning
		/// becomes false, so the finally block does not restart the timer.
		/// </summary>
		private void runTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				this.runTimer.Stop();

				if (this.IsProcessing)
				{
					return;
				}

				this.Run();
			}
			finally
			{
				if (this.isRunning)
				{
					this.runTimer.Start();
				}
			}
		}
		private int nextRunItemIndex = 0;
		private bool isRunning = false;

		/// <summary>
		/// The index moves on only when Run(int) consumed the row; false means wait, and the same
		/// row is tried again on a later tick or response.
		/// </summary>
		private void Run()
		{
			if (this.Run(this.nextRunItemIndex))
			{
				this.nextRunItemIndex++;
			}
		}

		/// <summary>
		/// Returns true when the row was sent or skipped, and false when pacing says wait or the
		/// run was stopped. Rows that are not Command or CommandEnd are selected but skipped.
		/// </summary>
		private bool Run(int runItemIndex)
		{
			if (this.Items.Count <= runItemIndex)
			{
				this.StopRun();
				return false;
			}
			this.HistoryListView.SelectedIndex = runItemIndex;

			var now = this.Items[runItemIndex];
			if (now == null)
			{
				this.StopRun();
				return false;
			}
			if (now.Kind != CommHistoryKind.Command && now.Kind != CommHistoryKind.CommandEnd)
			{
				return true;
			}

			this.HistoryListView.ScrollIntoView(now);

			// Fixed-interval mode sends the first command at once, then waits until runInterval ms
			// have passed since the previous send. Time spent waiting for a response counts toward
			// that gap.
			if (this.IsFixedInterval)
			{
				if (this.startDateTime == DateTime.MinValue)
				{
					this.startDateTime = now.CallDateTime;
					this.runStopwatch.Restart();
				}
				else
				{
					if (this.runStopwatch.ElapsedMilliseconds < this.runInterval)
					{
						return false;
					}
					this.runStopwatch.Restart();
				}
			}
			else
			{
				// N-speed mode builds the schedule on the first send, then sends each row once
				// elapsed time times speed reaches its scheduled offset. For example, an offset of
				// 400 ms at speed 2 is reached after 200 ms.
				if (this.startDateTime == DateTime.MinValue)
				{
					this.startDateTime = now.CallDateTime;
					this.runStopwatch.Restart();

					this.SetRunDateTime();
				}
				else
				{
					var d = now.RunDateTime - this.startDateTime;
					if (this.runStopwatch.ElapsedMilliseconds * this.runNSpeed < d.TotalMilliseconds)
					{
						return false;
					}
				}
			}

			// The index is set before Process so the next item reaching AddItemCore is matched to
			// this row; the output response is not read here.
			this.processingItemIndex = runItemIndex;
			this.CommMarshalObject.Process(now.Request, out CommResponseObject comm);

			return true;
		}

		/// <summary>
		/// Rows before nextRunItemIndex all get startDateTime. From nextRunItemIndex on, each row
		/// adds the gap in CallDateTime from the previous row, clamped to the range 0 to
		/// maxRunInterval. Calls at 0, 300 and 20300 ms with a cap of 10000 get offsets 0, 300 and
		/// 10300.
		/// </summary>
		private void SetRunDateTime()
		{
			CommHistoryItem prev = null;
			for (int index = 0; index < this.Items.Count; index++)
			{
				var curr = this.Items[index];
				if (index < this.nextRunItemIndex)
				{
					curr.RunDateTime = this.startDateTime;
				}
				else
				{
					if (prev == null)
					{
						curr.RunDateTime = this.startDateTime;
					}
					else
					{
						double interval = (curr.CallDateTime - prev.CallDateTime).TotalMilliseconds;
						if (interval < 0)
						{
							interval = 0;
						}
						else if (this.maxRunInterval < interval)
						{
							interval = this.maxRunInterval;
						}
						curr.RunDateTime = prev.RunDateTime.Add(TimeSpan.FromMilliseconds(interval));
					}
					prev = curr;
				}
			}
		}

		/// <summary>
		/// Errors from the import are shown in a message box instead of being thrown; the list is
		/// scrolled to its last row afterwards.
		/// </summary>
		private void ImportFile(string filePath)
		{
			try
			{
				if (String.IsNullOrEmpty(filePath))
				{
					return;
				}
				this.Items.Import(filePath);
				if (0 < this.HistoryListView.Items.Count)
				{
					this.HistoryListView.ScrollIntoView(this.HistoryListView.Items[this.HistoryListView.Items.Count - 1]);
				}
			}
			catch (Exception ie)
			{
				MessageBox.Show(CommHistoryView.ParentWindow, ie.Message);
			}
		}

		/// <summary>
		/// isUpdatingItems suppresses scrolling for each added row, so ImportFile scrolls only
		/// once.
		/// </summary>
		private void ImportButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.isUpdatingItems = true;

				string filePath = FileDialog.OpenJsonFile(CommHistoryView.ParentWindow, String.Empty);
				if (String.IsNullOrEmpty(filePath))
				{
					return;
				}
				this.ImportFile(filePath);
			}
			catch (Exception ie)
			{
				MessageBox.Show(CommHistoryView.ParentWindow, ie.Message);
			}
			finally
			{
				this.isUpdatingItems = false;
			}
		}
		/// <summary>
		/// UpdateHistoryFileComboBox also takes the file filter from this format's ".json"
		/// extension.
		/// </summary>
		private const string DEFAULT_FILE_PATH_FORMAT = "CommHistory_{0:yyyyMMdd}_{0:HHmmss}.json";

		private void ExportButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var defaultFileName = String.Format(CommHistoryView.DEFAULT_FILE_PATH_FORMAT, DateTime.Now);
				// The extension picked in the dialog is passed on, so Export can choose the output
				// format.
				var filePath = FileDialog.ExportFile(CommHistoryView.ParentWindow, defaultFileName, out FileDialog.FileExtension fileExtension);
				if (String.IsNullOrEmpty(filePath))
				{
					return;
				}
				this.Items.Export(filePath, fileExtension);
			}
			catch (Exception ie)
			{
				MessageBox.Show(CommHistoryView.ParentWindow, ie.Message);
			}
		}

		/// <summary>
		/// Shows the same statistics twice, for the selected rows and for all rows.
		/// </summary>
		private void AggregateButton_Click(object sender, RoutedEventArgs e)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("Selected: ");
			sb.Append(CommHistoryView.AggregateHistoryItems(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>()));

			sb.AppendLine();

			sb.Append("Overall: ");
			sb.Append(CommHistoryView.AggregateHistoryItems(this.HistoryListView.Items.OfType<CommHistoryItem>()));

			MessageBox.Show(CommHistoryView.ParentWindow, sb.ToString(), "集計", MessageBoxButton.OK, MessageBoxImage.None);
		}

		/// <summary>
		/// Start and Control rows are left out. Every other row adds to the overall count and
		/// duration. Command and CommandEnd rows with a header are also grouped by method plus the
		/// last Uri segment, so a POST to a Uri ending in /check counts under "POST check".
		/// </summary>
		private static string AggregateHistoryItems(IEnumerable<CommHistoryItem> items)
		{	
			int total_count = 0;
			double total_duration = 0.0;
			// SortedDictionary keeps the per-request lines in alphabetical key order.
			SortedDictionary<string, Tuple<int, double>> durationDict = new SortedDictionary<string, Tuple<int, double>>();
			foreach (var item in items)
			{
				switch (item.Kind)
				{
					case CommHistoryKind.CommandStart:
					case CommHistoryKind.ControlStart:
					case CommHistoryKind.Control:
					case CommHistoryKind.ControlEnd:
						break;
					default:
						total_count++;
						total_duration += item.DurationMilliseconds;
						if (item.Kind == CommHistoryKind.Command || item.Kind == CommHistoryKind.CommandEnd)
						{
							var header = item.Request?.Header;
							if (header != null)
							{
								var s = header.Uri.Split('/');
								string key = $"{header.Method} {((s.Length != 0) ? s[s.Length - 1] : header.Uri)}".Trim();
								if (!durationDict.TryGetValue(key, out var tuple))
								{
									tuple = new Tuple<int, double>(0, 0.0);
								}
								durationDict[key] = new Tuple<int, double>(tuple.Item1 + 1, tuple.Item2 + item.DurationMilliseconds);
							}
						}
						break;
				}
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("Count = ").AppendLine(total_count.ToString());
			sb.AppendLine("Duration (ms): ");
			sb.Append("  Total = ").AppendLine(total_duration.ToString("F3"));
			// An empty set shows "-" instead of dividing by zero.
			sb.Append("  Ave.  = ").AppendLine((total_count > 0) ? (total_duration / total_count).ToString("F3") : "-");
			foreach (var kv in durationDict)
			{
				int count = kv.Value.Item1;
				double total = kv.Value.Item2;
				sb.Append("  ").Append(kv.Key).Append(": Count = ").AppendLine(count.ToString());
				sb.Append("    Total = ").AppendLine(total.ToString("F3"));
				sb.Append("    Ave.  = ").AppendLine((count > 0) ? (total / count).ToString("F3") : "-");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Loads the remembered folder paths and selects the first one.
		/// </summary>
		public void UpdateHistoryFolderFromText(string history)
		{
			this.FolderPathHistory.FromText(history);
			this.UpdateHistoryFolderComboBox();
		}

		/// <summary>
		/// Returns null when no folder is selected, which UpdateHistoryFileComboBox treats as
		/// nothing to list.
		/// </summary>
		private string HistoryFolder => this.HistoryFolderComboBox.SelectedItem?.ToString();

		private void UpdateHistoryFolderComboBox()
		{
			this.HistoryFolderComboBox.Items.Clear();

			foreach (var path in this.FolderPathHistory)
			{
				this.HistoryFolderComboBox.Items.Add(path);
			}
			if (0 < this.HistoryFolderComboBox.Items.Count)
			{
				this.HistoryFolderComboBox.SelectedItem = this.HistoryFolderComboBox.Items[0];
			}
		}

		/// <summary>
		/// Lists only file names, without folder; names in the export format sort oldest first
		/// because the timestamp runs from year down to second.
		/// </summary>
		private void UpdateHistoryFileComboBox()
		{
			this.HistoryFileComboBox.Items.Clear();

			if (String.IsNullOrEmpty(this.HistoryFolder))
			{
				return;
			}
			if (!Directory.Exists(this.HistoryFolder))
			{
				return;
			}
			foreach (var path in Directory.GetFiles(this.HistoryFolder, "*" + Path.GetExtension(DEFAULT_FILE_PATH_FORMAT)).OrderBy(x => x))
			{
				this.HistoryFileComboBox.Items.Add(Path.GetFileName(path));
			}
			if (0 < this.HistoryFileComboBox.Items.Count)
			{
				this.HistoryFileComboBox.SelectedItem = this.HistoryFileComboBox.Items[0];
			}
		}

		/// <summary>
		/// Remembers the row count before loading so the replay starts at the first row the load
		/// adds, when it appends. For example, 12 existing rows plus 5 loaded start the replay at
		/// 12. jsonText, when given, is loaded instead of the selected file.
		/// </summary>
		private void RunFromHistoryFile(string jsonText = null)
		{
			var runItemIndex = this.HistoryListView.Items.Count;
			try
			{
				this.isUpdatingItems = true;
				
				if (String.IsNullOrEmpty(jsonText))
				{
					string fileName = this.HistoryFileComboBox.SelectedItem?.ToString();
					if (String.IsNullOrEmpty(fileName))
					{
						return;
					}
					this.Items.Import(Path.Combine(this.HistoryFolder, fileName));
				}
				else
				{
					this.Items.DeserializeAdd(jsonText);
				}
				if (0 < this.HistoryListView.Items.Count)
				{
					this.HistoryListView.ScrollIntoView(this.HistoryListView.Items[this.HistoryListView.Items.Count - 1]);
				}
			}
			catch (Exception ie)
			{
				MessageBox.Show(CommHistoryView.ParentWindow, ie.Message);
			}
			finally
			{
				this.isUpdatingItems = false;
			}

			// The replay is started even after a load error when the list has rows; if nothing was
			// added, the first Run finds the index past the end and stops.
			if (this.HistoryListView.Items.Count <= 0)
			{
				return;
			}

			this.StartRun(runItemIndex);
		}

		/// <summary>
		/// Each name is matched as a token of the form Name[digits] in a history file's raw text.
		/// </summary>
		private static readonly string[] EDIT_PACKAGES = new string[] {"Tool", "Local"};

		/// <summary>
		/// Rewrites the JSON line by line, using the first edit detail whose Before text appears in
		/// a matching line. It optionally saves the result over the file, then replays the edited
		/// text.
		/// </summary>
		private void ShowEditPackageIdWindow(string[] targets, string jsonText, string targetFilePath)
		{
			var window = new EditPackageIdWindow(targets);
			window.Owner = ParentWindow;
			if (!(window.ShowDialog() ?? false))
			{
				return;
			}
			// Splitting on Environment.NewLine means a file with other line endings is handled as
			// one line.
			var lines = jsonText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
			var sb = new StringBuilder();
			foreach (var line in lines)
			{
				if (EDIT_PACKAGES.Any(x => Regex.IsMatch(line, x + @"\[(\d+)\]")))
				{
					var detail = window.EditPackageIdDetails.First(x => line.Contains(x.Before));
					sb.AppendLine(line.Replace(detail.Before, detail.After));
				}
				else
				{
					sb.AppendLine(line);
				}
			}
			// TrimEnd removes the newline that the last AppendLine adds.
			var editedText = sb.ToString().TrimEnd();
			if (window.IsSave)
			{
				File.WriteAllText(targetFilePath, editedText);
			}
			this.RunFromHistoryFile(editedText);
		}

		private void HistoryFolderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.UpdateHistoryFileComboBox();
		}

		private void HistoryFolderButton_Click(object sender, RoutedEventArgs e)
		{
			// A folder picker despite the variable name; the chosen folder joins the remembered
			// history and the combo boxes are rebuilt.
			using (var saveFileDialog = new CommonOpenFileDialog())
			{
				saveFileDialog.RestoreDirectory = true;
				saveFileDialog.IsFolderPicker = true;
				if (saveFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
				{
					return;
				}
				this.FolderPathHistory.Add(saveFileDialog.FileName);
			}
			this.UpdateHistoryFolderComboBox();
		}

		private void RunFromHistoryFileButton_Click(object sender, RoutedEventArgs e)
		{
			this.RunFromHistoryFile();
		}

		/// <summary>
		/// isEditingPackageId stays set while the edit dialog is open and until the replay is
		/// started, so AddItemCore discards items during that time.
		/// </summary>
		private void EditToRunFromHistoryFileButton_Click(object sender, RoutedEventArgs e)
		{
			string fileName = this.HistoryFileComboBox.SelectedItem?.ToString();
			if (String.IsNullOrEmpty(fileName))
			{
				return;
			}
			try
			{
				this.isEditingPackageId = true;

				string filePath = Path.Combine(this.HistoryFolder, fileName);
				string jsonText = File.ReadAllText(filePath);
				var targets = new List<string>();
				foreach (var text in EDIT_PACKAGES)
				{
					// Each distinct token is listed once, sorted within its package name; Tool[3]
					// appearing twice in the file yields one entry.
					var match = Regex.Matches(jsonText, text + @"\[(\d+)\]");
					targets.AddRange(match.Cast<Match>().Select(x => x.Value).Distinct().OrderBy(y => y));
				}
				// With nothing to edit, the file is replayed unchanged.
				if (targets.Count == 0)
				{
					MessageBox.Show("変更箇所がないため、そのまま実行します。", "Vision API Tester");
					this.RunFromHistoryFile();
					return;
				}
				this.ShowEditPackageIdWindow(targets.ToArray(), jsonText, filePath);
			}
			finally
			{
				this.isEditingPackageId = false;
			}
		}

		private void ImportFromHistoryFileButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				this.isUpdatingItems = true;

				string fileName = this.HistoryFileComboBox.SelectedItem?.ToString();
				if (String.IsNullOrEmpty(fileName))
				{
					return;
				}
				string filePath = Path.Combine(this.HistoryFolder, fileName);
				this.ImportFile(filePath);
			}
			catch (Exception ie)
			{
				MessageBox.Show(CommHistoryView.ParentWindow, ie.Message);
			}
			finally
			{
				this.isUpdatingItems = false;
			}
		}

		private void UpdateFileButton_Click(object sender, RoutedEventArgs e)
		{
			this.UpdateHistoryFileComboBox();
		}

		/// <summary>
		/// Copies one entry of nine fields per selected row. Numbers use invariant culture, so the
		/// decimal separator does not change with the locale.
		/// </summary>
		private void HistoryListView_CopyMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				new string[]
				{
					i.Kind.ToString(),
					i.CallDateTime.ToShortDateString() + " " + i.CallDateTime.ToLongTimeString(),
					i.DurationMilliseconds.ToString("F3", CultureInfo.InvariantCulture),
					i.Result.ToString(CultureInfo.InvariantCulture),
					i.Request?.Header?.ToString(),
					JsonFormatter.FormatNoIndented(i.Request?.Body?.JSON),
					i.Response?.CommResponse?.Header?.ToString(),
					JsonFormatter.FormatNoIndented(i.Response?.CommResponse?.Body?.JSON),
					i.Message,
				}));
		}

		private void HistoryListView_CopyRequestHeaderMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				i.Request?.Header?.ToString()));
		}

		private void HistoryListView_CopyRequestBodyMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				JsonFormatter.Format(i.Request?.Body?.JSON)));
		}

		private void HistoryListView_CopyResponseHeaderMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				i.Response?.CommResponse?.Header?.ToString()));
		}

		private void HistoryListView_CopyResponseBodyMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				JsonFormatter.Format(i.Response?.CommResponse?.Body?.JSON)));
		}

		private void HistoryListView_CopyMessageMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				i.Message));
		}

		/// <summary>
		/// Each duration is followed by "\n", unlike the other copy items.
		/// </summary>
		private void HistoryListView_CopyDurationMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ClipboardAccessor.SetTexts(this.HistoryListView.SelectedItems.OfType<CommHistoryItem>().Select(i =>
				i.DurationMilliseconds.ToString("F3", CultureInfo.InvariantCulture) + "\n"));
		}
	}
}
