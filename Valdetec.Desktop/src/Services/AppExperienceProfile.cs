/*
 * An immutable positional record gathering how one messenger app's screens look and behave for a
 * range of app and iOS versions: viewport, header, font, colours, chat list, bubbles, tabs,
 * renderable timeline event kinds, theme and export CSS.
 */
using System.Collections.Generic;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

/// <summary>
/// When omitted, the composer is visible but disabled, the inbox is present, the conversation is
/// not, and InboxFilters stays null.
/// </summary>
public sealed record AppExperienceProfile(
	string Id,
	MessengerAppId App,
	string DisplayName,
	string MinimumAppVersion,
	string MaximumAppVersion,
	string MinimumIosVersion,
	string MaximumIosVersion,
	LogicalViewport Viewport,
	ExperienceHeaderAlignment HeaderAlignment,
	string FontFamily,
	double BaseFontSize,
	string SurfaceColor,
	string AccentColor,
	ChatListExperience ChatList,
	BubbleExperience Bubbles,
	IReadOnlyList<string> Tabs,
	IReadOnlySet<TimelineEventKind> Renderers,
	ExperienceTheme DefaultTheme,
	string ExportCssClass,
	string ExportCss,
	bool ComposerVisible = true,
	bool InboxPresent = true,
	bool ConversationPresent = false,
	bool ComposerEnabled = false,
	string InboxTitle = "Chats",
	string SearchPlaceholder = "Search",
	string ComposerPlaceholder = "Message",
	string BackLabel = "Chats",
	string ActiveInboxTab = "Chats",
	string HeaderActionGlyph = "+",
	IReadOnlyList<string>? InboxFilters = null);
