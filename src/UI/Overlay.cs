/*
 * Draws a small status card on its own screen-space canvas, built on the first Tick that has
 * something to show and torn down by Destroy. Show queues trimmed message text; each Tick frees
 * expired message rows, moves queued text into free rows, then either deactivates the root or lays
 * out the header, one row per active timed effect from Scheduler, and the live messages,
 * recomputing the card's height every frame. ApplyDeference fades the card and lowers its sort
 * order while the game's notification is up. The card and dot textures are drawn pixel by pixel in
 * code, and failures in Tick or construction are logged once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;
using UnityEngine.UI;
using PWS;

namespace PriroTia.UI
{

	/// <summary>
	/// A card in the top-right corner with the connection status, a row and
	/// a countdown bar for each active timed effect, and a couple of short
	/// runtime messages. Built at runtime on a top-most Canvas.
	///
	///  - the progress bar under every active effect empties as the effect
	///    runs out, because it counts DOWN
	///  - while a game notification is showing, the card sits behind the
	///    game's UI and fades toward ghost
	///  - the status row shows whether the connection is healthy.
	///
	/// Nothing here may throw out of a frame callback - a missing font turns
	/// into no overlay, any other failure is logged once.
	/// </summary>
	public static class Overlay
	{
		// Above the game's own HUD.
		private const int SORTING_ORDER = 30000;
		// Behind the HUD while a notification is up.
		private const int SORTING_ORDER_BEHIND = -100;
		/// <summary>
		/// Rows are built once, so only the first eight entries of the active array ever get a
		/// visible row.
		/// </summary>
		private const int EFFECT_SLOTS = 8;
		/// <summary>
		/// Also caps the pending queue in Show, so at most this many messages wait or show at a
		/// time.
		/// </summary>
		private const int MESSAGE_SLOTS = 2;

		/// <summary>
		/// Content width used throughout Layout is WIDTH minus both pads and the accent strip: 232
		/// - 14 - 3 = 215.
		/// </summary>
		private const float WIDTH = 232f;
		private const float PAD = 7f;
		private const float ACCENT = 3f;
		private const float HEADER = 16f;
		private const float ROW = 15f;
		private const float BAR = 3f;
		private const float GAP = 3f;
		/// <summary>
		/// Longer text is cut to 29 characters, trailing whitespace trimmed, plus an ellipsis, so
		/// it fits the 30-character budget.
		/// </summary>
		private const int MAX_TEXT = 30;
		private const float DIMMED_ALPHA = 0.35f;
		/// <summary>
		/// Seconds to move alpha across the whole 0..1 range; dimming from 1 to 0.35 therefore
		/// takes about 0.16 s.
		/// </summary>
		private const float FADE_SECONDS = 0.25f;

		/// <summary>
		/// One prebuilt effect slot: Host is switched on or off, and its children are placed
		/// relative to HostRect.
		/// </summary>
		private sealed class EffectRow
		{
			public GameObject Host;
			public RectTransform HostRect;
			public Text Name;
			public Text Time;
			public Image BarBack;
			public Image BarFill;
			public Image BarEdge;
		}

		/// <summary>
		/// Expires is in unscaled time, and 0 marks the slot free; Born drives the fade-in.
		/// </summary>
		private sealed class MessageRow
		{
			public Text Text;
			public float Expires;
			public float Born;
		}

		/// <summary>
		/// Snapshot of one timed effect; Remaining is shown as seconds and Duration uses the same
		/// units, since the bar divides one by the other.
		/// </summary>
		public readonly struct ActiveEffect
		{
			public readonly string Label;
			public readonly float Remaining;
			public readonly float Duration;
			public readonly bool Paused;

			public ActiveEffect(string label, float remaining, float duration, bool paused)
			{
				Label = label;
				Remaining = remaining;
				Duration = duration;
				Paused = paused;
			}
		}

		private static GameObject m_root;
		private static Canvas m_canvas;
		private static CanvasGroup m_cardGroup;
		private static RectTransform m_card;
		private static Image m_cardBorder;
		private static Image m_statusDot;
		private static Text m_statusLabel;
		private static Text m_statusHint;
		private static Font m_font;
		private static Sprite m_rounded;
		private static Sprite m_cardSprite;
		private static bool m_loggedFontFailure;
		/// <summary>
		/// Kept across frames so the fade continues smoothly; only Destroy resets it to fully
		/// opaque.
		/// </summary>
		private static float m_alpha = 1f;

		private static readonly List<EffectRow> m_effectRows = new List<EffectRow>();
		private static readonly List<MessageRow> m_messageRows = new List<MessageRow>();
		/// <summary>
		/// Text waiting for a free message row; Show trims it so it holds at most MESSAGE_SLOTS
		/// entries.
		/// </summary>
		private static readonly ConcurrentQueue<string> m_pending =
			new ConcurrentQueue<string>();

		/// <summary>
		/// Set by Toggle; while true, Show drops new text and Tick hides the whole card.
		/// </summary>
		private static bool m_hidden;
		private static bool m_loggedFailure;

		/// <summary>
		/// Returns true when the card is visible after the flip.
		/// </summary>
		public static bool Toggle()
		{
			m_hidden = !m_hidden;
			return !m_hidden;
		}

		/// <summary>
		/// Blank text is ignored, and non-banner text is also ignored when ShowMessages is off;
		/// bannerOnly messages still need the overlay not to be hidden.
		/// </summary>
		public static void Show(string text, bool bannerOnly = false)
		{
			if (string.IsNullOrWhiteSpace(text))
				return;
			if (m_hidden || (!bannerOnly && !PriroTiaPlugin.Settings.ShowMessages))
				return;

			// Discards the oldest waiting messages so the newest one always gets a place.
			while (m_pending.Count >= MESSAGE_SLOTS)
				m_pending.TryDequeue(out _);

			// For example, a 40-character message keeps its first 29 characters plus the ellipsis.
			m_pending.Enqueue(text.Length <= MAX_TEXT
				? text
				: text.Substring(0, MAX_TEXT - 1).TrimEnd() + "…");
		}

		/// <summary>
		/// References are nulled so the next Tick that needs the card rebuilds it through
		/// TryEnsureRoot; the cached font is kept. The sprites' textures are destroyed explicitly
		/// alongside the sprites.
		/// </summary>
		public static void Destroy()
		{
			m_effectRows.Clear();
			m_messageRows.Clear();
			m_card = null;
			m_canvas = null;
			m_cardGroup = null;
			m_alpha = 1f;
			m_statusDot = null;
			m_cardBorder = null;
			m_statusHint = null;
			m_statusLabel = null;

			if (m_root != null)
			{
				try { UnityEngine.Object.Destroy(m_root); } catch {}
				m_root = null;
			}
			if (m_rounded != null)
			{
				try { UnityEngine.Object.Destroy(m_rounded.texture); UnityEngine.Object.Destroy(m_rounded); } catch {}
				m_rounded = null;
			}
			if (m_cardSprite != null)
			{
				try { UnityEngine.Object.Destroy(m_cardSprite.texture); UnityEngine.Object.Destroy(m_cardSprite); } catch {}
				m_cardSprite = null;
			}
		}

		/// <summary>
		/// Per-frame entry point. connected colours the status row, while either flag together with
		/// ShowConnectionStatus decides whether the header appears.
		/// </summary>
		public static void Tick(bool connected, bool clientPresent)
		{
			// A throw out of here would otherwise be logged every frame.
			// Log once instead.
			try
			{
				var config = PriroTiaPlugin.Settings;
				var active = Scheduler.ActiveTimedEffects();
				ExpireMessages();
				PromoteMessages();

				bool connection = clientPresent || connected;
				bool header = config.ShowConnectionStatus && connection;

				int messages = CountLiveMessages();
				// With nothing to show, the root is only deactivated, so rows and their message
				// timers survive until the next time something appears.
				if (m_hidden || (!header && active.Length == 0 && messages == 0))
				{
					if (m_root != null)
						m_root.SetActive(false);
					return;
				}

				if (!TryEnsureRoot())
					return;

				m_root.SetActive(true);
				Layout(header, connected, active, config);
			}
			catch (Exception e)
			{
				ReportFailure(e);
			}
		}

		/// <summary>
		/// The flag is never reset, so after the first failure later ones are silent.
		/// </summary>
		private static void ReportFailure(Exception e)
		{
			if (m_loggedFailure)
				return;
			m_loggedFailure = true;
			PriroTiaMod.Instance.Logger.LogError(
				$"PriroTia overlay failed, it will be blank: {e}");
		}

		/// <summary>
		/// Rows whose expiry time has passed are freed by zeroing Expires; rows already free are
		/// skipped.
		/// </summary>
		private static void ExpireMessages()
		{
			float now = Time.unscaledTime;
			foreach (var row in m_messageRows)
			{
				if (row.Expires <= 0f || row.Expires > now)
					continue;
				row.Expires = 0f;
				row.Text.enabled = false;
			}
		}

		/// <summary>
		/// Pending text is counted so a queued message keeps the card alive, and builds it, before
		/// it has a row.
		/// </summary>
		private static int CountLiveMessages()
		{
			int n = 0;
			foreach (var row in m_messageRows)
			{
				if (row.Expires > 0f)
					n++;
			}
			return n + m_pending.Count;
		}

		/// <summary>
		/// Before the root exists there are no rows, so the first queued message is promoted on the
		/// Tick after the card is built.
		/// </summary>
		private static void PromoteMessages()
		{
			if (m_messageRows.Count == 0)
				return;

			// Peek first and dequeue only once a free row is found, so text stays queued when both
			// rows are busy.
			while (m_pending.TryPeek(out string next))
			{
				MessageRow free = null;
				foreach (var row in m_messageRows)
				{
					if (row.Expires <= 0f)
					{
						free = row;
						break;
					}
				}
				if (free == null)
					break;

				m_pending.TryDequeue(out _);
				free.Text.text = next;
				free.Born = Time.unscaledTime;
				// The display time is read from settings at promotion, so a changed setting
				// affects only later messages.
				free.Expires = free.Born + PriroTiaPlugin.Settings.MessageSeconds;
			}
		}

		/// <summary>
		/// Places everything top-down from top = -PAD, lowering top by each block's height; the
		/// height computed first must follow the same sequence of steps.
		/// </summary>
		private static void Layout(bool header, bool connected,
			ActiveEffect[] active, ModConfig config)
		{
			int liveMessages = 0;
			foreach (var row in m_messageRows)
			{
				if (row.Expires > 0f)
					liveMessages++;
			}

			// Example: header, two effects and one message give 14 + 19 + (2 * 21 - 3) + 3 + 15 =
			// 90.
			float height = PAD * 2f;
			if (header)
				height += HEADER + GAP;
			if (active.Length > 0)
				height += active.Length * (ROW + BAR + GAP) - GAP;
			if (liveMessages > 0)
			{
				if (active.Length > 0)
					height += GAP;
				height += liveMessages * ROW;
			}

			// The card's anchor and pivot are its top-right corner, so the negative offsets push
			// it left and down from the canvas corner.
			m_card.sizeDelta = new Vector2(WIDTH, height);

			// Top-right, at a configurable margin and percentage of the
			// canvas height.
			m_card.anchoredPosition = new Vector2(
				-config.PanelRightMargin,
				-(CanvasHeight() * (config.PanelTopPercent / 100f)));

			ApplyDeference();

			// Content starts past the left pad and the accent strip drawn into the card sprite.
			float left = PAD + ACCENT;
			float top = -PAD;
			float width = WIDTH - PAD * 2f - ACCENT;

			m_statusDot.enabled = header;
			m_statusLabel.enabled = header;
			if (header)
			{
				m_statusDot.color = connected ? CcTheme.Teal200 : CcTheme.Red200;
				m_statusDot.rectTransform.anchoredPosition = new Vector2(left, top - 4f);
				m_statusDot.rectTransform.sizeDelta = new Vector2(8f, 8f);

				// Label starts after the 8-unit dot and a 6-unit gap.
				float labelX = left + 8f + 6f;
				Place(m_statusLabel.rectTransform, labelX, top,
					width - 8f - 6f, HEADER);
				m_statusLabel.text = "PRIROTIA";
				m_statusLabel.color = connected ? CcTheme.White300 : CcTheme.Red200;

				// The hint shares the header's full-width rect but is right-aligned, so it sits at
				// the far end of the status line.
				m_statusHint.enabled = !connected;
				if (!connected)
				{
					Place(m_statusHint.rectTransform, left, top, width, HEADER);
					m_statusHint.text = "F9";
					m_statusHint.color = CcTheme.Red200;
				}

				top -= (HEADER + GAP);
			}
			else
			{
				m_statusHint.enabled = false;
			}

			// Slots beyond the active count are switched off rather than destroyed.
			for (int i = 0; i < m_effectRows.Count; i++)
			{
				var row = m_effectRows[i];
				if (i >= active.Length)
				{
					row.Host.SetActive(false);
					continue;
				}

				var effect = active[i];
				row.Host.SetActive(true);

				Place(row.HostRect, left, top, width, ROW + BAR);
				// The name stops 44 units short so it leaves room for the right-aligned time that
				// spans the same row.
				Place(row.Name.rectTransform, 0f, 0f, width - 44f, ROW);
				row.Name.text = effect.Label;
				row.Name.color = effect.Paused ? CcTheme.White300 : CcTheme.White100;

				Place(row.Time.rectTransform, 0f, 0f, width, ROW);
				row.Time.text = effect.Paused ? "paused" : FormatTime(effect.Remaining);
				row.Time.color = effect.Paused ? CcTheme.Yellow300 : CcTheme.White100;

				// Counting DOWN, so the bar for what is left: a full track
				// right after the effect starts, empty as it runs out.
				Place(row.BarBack.rectTransform, 0f, -ROW, width, BAR);
				// Example: 30 of 120 seconds left gives 0.25, so 215 * 0.25 = 53.75 units filled;
				// a zero duration shows an empty bar.
				float fraction = effect.Duration > 0f
					? Mathf.Clamp01(effect.Remaining / effect.Duration)
					: 0f;
				float filled = width * fraction;

				// Blue while it is running, yellow while it is held: the one
				// place that says a countdown has stopped.
				var fillColour = effect.Paused ? CcTheme.Yellow300 : CcTheme.Royal50;
				row.BarFill.color = CcTheme.Fade(fillColour, effect.Paused ? 0.5f : 1f);
				Place(row.BarFill.rectTransform, 0f, -ROW, filled, BAR);

				// The bright leading edge.
				Place(row.BarEdge.rectTransform, filled - 2f, -ROW, 2f, BAR);
				// The edge is a 2-unit sliver at the right end of the fill; it is hidden while
				// paused or when the fill is no wider than the edge itself.
				row.BarFill.enabled = fraction > 0f;
				row.BarEdge.enabled = !effect.Paused && filled > 2f;

				top -= (ROW + BAR + GAP);
			}

			if (active.Length > 0 && liveMessages > 0)
				top -= GAP;

			// Message alpha is the smaller of a fade-in and a fade-out.
			float now = Time.unscaledTime;
			foreach (var row in m_messageRows)
			{
				if (row.Expires <= 0f)
				{
					row.Text.enabled = false;
					continue;
				}

				row.Text.enabled = true;
				Place(row.Text.rectTransform, left, top, width, ROW);

				// Fades in over 0.15 s after promotion, and fades out over the final second: with
				// 0.5 s left, alpha is 0.5.
				float life = Mathf.Clamp01((now - row.Born) / 0.15f);
				float fadeOut = Mathf.Clamp01(row.Expires - now);
				row.Text.color = CcTheme.Fade(CcTheme.White200,
					Mathf.Min(life, fadeOut));

				top -= ROW;
			}
		}

		/// <summary>
		/// Canvas pixel height, or 1080 if the root or its rect is not up yet.
		/// </summary>
		private static float CanvasHeight()
		{
			// The root's rect is sized by the CanvasScaler, so this is in reference units; 1080
			// matches the scaler's reference height.
			try
			{
				var rect = m_root?.GetComponent<RectTransform>();
				float h = rect != null ? rect.rect.height : 0f;
				return h > 0f ? h : 1080f;
			}
			catch
			{
				return 1080f;
			}
		}

		/// <summary>
		/// Fades the card toward ghost and drops it behind the game's own
		/// UI while a game notification is showing.
		/// </summary>
		private static void ApplyDeference()
		{
			// Steps alpha a frame's worth toward its target each call, so the fade reverses
			// smoothly if the notification disappears mid-fade.
			bool deferring = GameNotificationShowing();
			float target = deferring ? DIMMED_ALPHA : 1f;
			m_alpha = Mathf.MoveTowards(m_alpha, target,
				Time.unscaledDeltaTime / FADE_SECONDS);

			if (m_cardGroup != null)
				m_cardGroup.alpha = m_alpha;

			// Only writes the sort order when it differs from the current value.
			int want = deferring ? SORTING_ORDER_BEHIND : SORTING_ORDER;
			if (m_canvas != null && m_canvas.sortingOrder != want)
				m_canvas.sortingOrder = want;
		}

		/// <summary>
		/// Whether the game is ready and showing its item-cleaned message.
		/// </summary>
		private static bool GameNotificationShowing()
		{
			// Any failure reads as no notification, leaving the card at full opacity and on top.
			try
			{
				var mod = PriroTiaMod.Instance;
				if (mod?.GameStateManager?.IsReady() != true)
					return false;
				return Game.ItemCleanedMessageShowing;
			}
			catch
			{
				return false;
			}
		}

		private static void Place(RectTransform rect, float x, float y, float w, float h)
		{
			rect.anchoredPosition = new Vector2(x, y);
			rect.sizeDelta = new Vector2(w, h);
		}

		/// <summary>
		/// Rounds up: 0.2 gives "1s", 59.5 gives "1:00" and 125 gives "2:05"; negatives show as
		/// "0s".
		/// </summary>
		private static string FormatTime(float seconds)
		{
			if (seconds < 0f)
				seconds = 0f;

			int total = Mathf.CeilToInt(seconds);
			if (total < 60)
				return total + "s";
			return (total / 60) + $":{total % 60:00}";
		}

		/// <summary>
		/// Without a font this returns false on every call; GetFont keeps retrying but warns only
		/// once. m_root is assigned last, so a partly built hierarchy is never treated as ready,
		/// and a failure undoes it through Destroy.
		/// </summary>
		private static bool TryEnsureRoot()
		{
			if (m_root != null)
				return true;

			var font = GetFont();
			if (font == null)
				return false;

			try
			{
				var root = new GameObject("PriroTiaUI");
				// Hidden from the hierarchy and kept across scene loads, so one card lasts the
				// whole session.
				root.hideFlags = HideFlags.HideAndDontSave;
				UnityEngine.Object.DontDestroyOnLoad(root);

				var canvas = root.AddComponent<Canvas>();
				canvas.renderMode = RenderMode.ScreenSpaceOverlay;
				canvas.sortingOrder = SORTING_ORDER;
				// Snap to the pixel grid.
				canvas.pixelPerfect = true;
				m_canvas = canvas;

				var scaler = root.AddComponent<CanvasScaler>();
				scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
				// 1920x1080 reference, matched on height.
				scaler.referenceResolution = new Vector2(1920f, 1080f);
				scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
				// A value of 1 matches on height, so the card keeps its size relative to screen
				// height.
				scaler.matchWidthOrHeight = 1f;

				m_rounded = BuildRoundedSprite(64, 64, 10);
				m_cardSprite = BuildCardSprite(64, 64, 10);

				// The card itself masks its children to its rounded shape
				// and still draws its own sprite.
				m_cardBorder = NewImage(root.transform, "Card", m_cardSprite,
					Color.white);
				m_card = m_cardBorder.rectTransform;
				m_card.anchorMin = m_card.anchorMax = new Vector2(1f, 1f);
				m_card.pivot = new Vector2(1f, 1f);
				// showMaskGraphic keeps the card sprite visible while clipping children to its
				// shape.
				var mask = m_card.gameObject.AddComponent<Mask>();
				mask.showMaskGraphic = true;
				// The group's alpha is what ApplyDeference fades; it never takes input.
				m_cardGroup = m_card.gameObject.AddComponent<CanvasGroup>();
				m_cardGroup.interactable = false;
				m_cardGroup.blocksRaycasts = false;
				m_cardGroup.alpha = m_alpha;

				m_statusDot = NewImage(m_card, "Dot", m_rounded, CcTheme.Teal200);
				m_statusLabel = NewText(m_card, "Status", font, 10,
					FontStyle.Normal, TextAnchor.MiddleLeft);
				m_statusHint = NewText(m_card, "Hint", font, 10,
					FontStyle.Bold, TextAnchor.MiddleRight);

				// Rows start with zero size and inactive; Layout sizes and shows them.
				for (int i = 0; i < EFFECT_SLOTS; i++)
				{
					var host = new GameObject("Effect");
					host.transform.SetParent(m_card, false);
					var hostRect = host.AddComponent<RectTransform>();
					hostRect.anchorMin = hostRect.anchorMax = new Vector2(0f, 1f);
					hostRect.pivot = new Vector2(0f, 1f);
					hostRect.sizeDelta = Vector2.zero;

					var row = new EffectRow
					{
						Host = host,
						HostRect = hostRect,
						BarBack = NewImage(hostRect, "BarBack", null, CcTheme.Slate600),
						BarFill = NewImage(hostRect, "BarFill", null, CcTheme.Royal50),
						BarEdge = NewImage(hostRect, "BarEdge", null, CcTheme.Blurple200),
						Name = NewText(hostRect, "Name", font, 12,
							FontStyle.Bold, TextAnchor.MiddleLeft),
						Time = NewText(hostRect, "Time", font, 10,
							FontStyle.Bold, TextAnchor.MiddleRight),
					};
					host.SetActive(false);
					m_effectRows.Add(row);
				}

				for (int i = 0; i < MESSAGE_SLOTS; i++)
				{
					var text = NewText(m_card, "Message", font, 11,
						FontStyle.Normal, TextAnchor.MiddleLeft);
					text.enabled = false;
					m_messageRows.Add(new MessageRow { Text = text });
				}

				m_root = root;
				return true;
			}
			catch (Exception e)
			{
				ReportFailure(e);
				Destroy();
				return false;
			}
		}

		/// <summary>
		/// A top-left anchored Image that ignores raycasts; sliced when it
		/// has a sprite.
		/// </summary>
		private static Image NewImage(Transform parent, string name, Sprite sprite, Color color)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);

			var rect = go.AddComponent<RectTransform>();
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
			rect.pivot = new Vector2(0f, 1f);
			rect.sizeDelta = Vector2.zero;

			var image = go.AddComponent<Image>();
			image.color = color;
			image.raycastTarget = false;
			if (sprite != null)
			{
				image.sprite = sprite;
				// Sliced drawing uses the sprite's 10-unit borders, so corners keep their radius
				// at any card size.
				image.type = Image.Type.Sliced;
			}

			return image;
		}

		/// <summary>
		/// Stock UnityEngine.UI.Text, top-left anchored, never wrapping.
		/// </summary>
		private static Text NewText(Transform parent, string name, Font font,
			int size, FontStyle style, TextAnchor anchor)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);

			var rect = go.AddComponent<RectTransform>();
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
			rect.pivot = new Vector2(0f, 1f);

			var text = go.AddComponent<Text>();
			text.font = font;
			text.fontSize = size;
			text.fontStyle = style;
			text.alignment = anchor;
			// Overflow on both axes means text never wraps or is clipped by its rect.
			text.horizontalOverflow = HorizontalWrapMode.Overflow;
			text.verticalOverflow = VerticalWrapMode.Overflow;
			text.raycastTarget = false;
			text.color = CcTheme.White100;

			return text;
		}

		/// <summary>
		/// How much of a pixel lies inside a rounded rectangle shrunk by
		/// <paramref name="inset"/> on every side.
		/// </summary>
		private static float Coverage(int px, int py, int w, int h,
			float radius, float inset)
		{
			// Pixel centres, straight-alpha coverage.
			float left = inset, right = w - 1 - inset;
			float bottom = inset, top = h - 1 - inset;
			// The corner radius shrinks with the inset so the inner outline stays concentric with
			// the outer one.
			float r = Mathf.Max(0f, radius - inset);

			// dx and dy are how far the pixel lies past the corner circle's centre; either is zero
			// along the straight edges.
			float dx = px < left + r ? left + r - px
				: px > right - r ? px - (right - r) : 0f;
			float dy = py < bottom + r ? bottom + r - py
				: py > top - r ? py - (top - r) : 0f;

			// Off the card entirely.
			if (px < left - 0.5f || px > right + 0.5f ||
				py < bottom - 0.5f || py > top + 0.5f)
				return 0f;

			// In bounds and not inside a corner square means the pixel is fully covered.
			if (dx <= 0f || dy <= 0f)
				return 1f;

			// A one-pixel ramp across the arc: a pixel exactly r from the corner centre gets 0.5.
			return Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
		}

		/// <summary>
		/// inner is 0 on the one-pixel rim and 1 inside, so the rim takes glowIn at full alpha and
		/// the interior glowOut at 0.96 alpha.
		/// </summary>
		private static Sprite BuildCardSprite(int w, int h, int radius)
		{
			var tex = new Texture2D(w, h, TextureFormat.ARGB32, false)
			{
				hideFlags = HideFlags.HideAndDontSave,
				wrapMode = TextureWrapMode.Clamp,
			};

			var border = CcTheme.Royal50;
			var glowIn = CcTheme.Slate500;
			var glowOut = CcTheme.Slate800;
			var pixels = new Color[w * h];

			for (int py = 0; py < h; py++)
			{
				for (int px = 0; px < w; px++)
				{
					float outer = Coverage(px, py, w, h, radius, 0f);
					float inner = Coverage(px, py, w, h, radius, 1f);

					// Columns 0 to 2 form the accent strip, keeping only the outer coverage for
					// rounded corners.
					if (px < ACCENT)
					{
						// The accent line: flat colour, no gradient.
						pixels[py * w + px] = new Color(
							border.r, border.g, border.b, outer);
						continue;
					}

					var glow = Color.Lerp(glowIn, glowOut, inner);
					pixels[py * w + px] = new Color(glow.r, glow.g, glow.b,
						outer * Mathf.Lerp(1f, 0.96f, inner));
				}
			}

			tex.SetPixels(pixels);
			tex.Apply();

			// Border values equal the radius so slicing stretches only the straight middle
			// sections.
			var sprite = Sprite.Create(tex,
				new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
				SpriteMeshType.FullRect,
				new Vector4(radius, radius, radius, radius));
			sprite.hideFlags = HideFlags.HideAndDontSave;
			return sprite;
		}

		/// <summary>
		/// White with antialiased corner alpha, so the Image colour tints it; the status dot uses
		/// it.
		/// </summary>
		private static Sprite BuildRoundedSprite(int w, int h, int radius)
		{
			var tex = new Texture2D(w, h, TextureFormat.ARGB32, false)
			{
				hideFlags = HideFlags.HideAndDontSave,
				wrapMode = TextureWrapMode.Clamp,
			};

			var pixels = new Color[w * h];
			float r = radius;
			for (int py = 0; py < h; py++)
			{
				for (int px = 0; px < w; px++)
				{
					// Distance into each corner region, zero away from all
					// four corners.
					float dx = px < r ? r - px : px >= w - r ? px - (w - r - 1) : 0f;
					float dy = py < r ? r - py : py >= h - r ? py - (h - r - 1) : 0f;

					float alpha = 1f;
					if (dx > 0f && dy > 0f)
					{
						// Corner - antialiased arc.
						float dist = Mathf.Sqrt(dx * dx + dy * dy);
						alpha = Mathf.Clamp01(r - dist + 0.5f);
					}

					pixels[py * w + px] = new Color(1f, 1f, 1f, alpha);
				}
			}

			tex.SetPixels(pixels);
			tex.Apply();

			var sprite = Sprite.Create(tex,
				new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
				SpriteMeshType.FullRect,
				new Vector4(radius, radius, radius, radius));
			sprite.hideFlags = HideFlags.HideAndDontSave;
			return sprite;
		}

		/// <summary>
		/// The result is cached once found. Candidates are tried in order: the engine's default
		/// font, then Arial from the OS; a candidate that throws is skipped.
		/// </summary>
		private static Font GetFont()
		{
			if (m_font != null)
				return m_font;

			foreach (Func<Font> candidate in new Func<Font>[]
			{
				() => Font.GetDefault(),
				() => Font.CreateDynamicFontFromOSFont("Arial", 16),
			})
			{
				try
				{
					var font = candidate();
					if (font != null)
					{
						m_font = font;
						return m_font;
					}
				}
				catch {}
			}

			if (!m_loggedFontFailure)
			{
				m_loggedFontFailure = true;
				PriroTiaMod.Instance.Logger.LogWarning(
					"No usable font found - the PriroTia overlay will not be shown.");
			}
			return null;
		}
	}
}
