// Stand-in for the Unity engine (host-facing UI input): routes fed mouse/keys/text into UI Toolkit panels and uGUI, finds/clicks elements by name or text, dumps shown text.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.UIElements
{
    public static class UiStandInInput
    {
        private static VisualElement s_PressTarget;
        private static int s_PressButton = -1;
        private static GameObject s_UguiPress;
        private static VisualElement s_Hovered;

        // ---------------------------------------------------------------- panels

        /// <summary>Live panels, back to front (higher PanelSettings.sortingOrder last).</summary>
        public static IReadOnlyList<IPanel> Panels()
        {
            var list = new List<Panel>(Panel.s_All);
            list.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            return list;
        }

        /// <summary>Root elements of every enabled UIDocument, back to front.</summary>
        public static List<VisualElement> Roots()
        {
            var roots = new List<VisualElement>();
            foreach (var p in Panels())
                foreach (var r in p.visualTree.hierarchy.Children()) roots.Add(r);
            return roots;
        }

        /// <summary>Screen position (bottom-left origin, as Input.mousePosition) to panel position (top-left origin).</summary>
        public static Vector2 ScreenToPanel(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y);

        private static VisualElement PickTop(Vector2 panelPoint)
        {
            var panels = Panels();
            for (int i = panels.Count - 1; i >= 0; i--)
            {
                var hit = panels[i].Pick(panelPoint);
                if (hit != null) return hit;
            }
            return null;
        }

        private static VisualElement FocusedElement()
        {
            var panels = Panels();
            for (int i = panels.Count - 1; i >= 0; i--)
                if (panels[i].focusController.focusedElement is VisualElement f) return f;
            return null;
        }

        private static InputField FocusedInputField()
        {
            var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var field = sel != null ? sel.GetComponent<InputField>() : null;
            return field != null && field.isFocused ? field : null;
        }

        // ---------------------------------------------------------------- raw input (the player loop feeds these from the Input queue)

        /// <summary>Mouse button pressed at Input.mousePosition: pointer-down on the picked element (focus moves to it), else a uGUI press.</summary>
        public static void FeedMouseDown(int button) => PointerDown(Input.mousePosition, button);

        /// <summary>Mouse button released: pointer-up, and a click when released over the pressed element.</summary>
        public static void FeedMouseUp(int button) => PointerUp(Input.mousePosition, button);

        /// <summary>The mouse moved: a pointer-move to the pressed element (while held) or the one under the pointer.</summary>
        public static void FeedMouseMove()
        {
            Vector2 p = ScreenToPanel(Input.mousePosition);
            UpdateHover(p, PickTop(p));
            var target = s_PressTarget ?? PickTop(p);
            if (target == null) return;
            using (var e = PointerMoveEvent.Make(p, -1, s_PressTarget != null ? 1 << s_PressButton : 0, 0, EventModifiers.None))
            {
                e.target = target;
                EventDispatch.Dispatch(e, target);
            }
        }

        /// <summary>The hovered element changed: a leave event to each element (or ancestor) left, an enter event to each one entered.</summary>
        private static void UpdateHover(Vector2 p, VisualElement now)
        {
            if (now == s_Hovered) return;
            var before = HoverChain(s_Hovered);
            var after = HoverChain(now);
            s_Hovered = now;
            foreach (var e in before)
            {
                if (after.Contains(e)) continue;
                using (var evt = PointerLeaveEvent.Make(p, -1, 0, 0, EventModifiers.None)) EventDispatch.Dispatch(evt, e);
            }
            for (int i = after.Count - 1; i >= 0; i--)
            {
                if (before.Contains(after[i])) continue;
                using (var evt = PointerEnterEvent.Make(p, -1, 0, 0, EventModifiers.None)) EventDispatch.Dispatch(evt, after[i]);
            }
        }

        private static List<VisualElement> HoverChain(VisualElement e)
        {
            var chain = new List<VisualElement>();
            for (; e != null; e = e.hierarchy.parent) chain.Add(e);
            return chain;
        }

        /// <summary>Wheel over an element: a WheelEvent (ScrollViews scroll).</summary>
        public static void FeedScroll(float delta)
        {
            Vector2 p = ScreenToPanel(Input.mousePosition);
            var target = PickTop(p);
            if (target == null) return;
            using (var e = WheelEvent.GetPooled())
            {
                e.position = p;
                e.delta = new Vector3(0, -delta, 0);
                e.target = target;
                EventDispatch.Dispatch(e, target);
            }
        }

        /// <summary>A key goes to the focused element (TextFields type/commit), else to the front panel's root; Enter/Backspace also edit a focused uGUI InputField.</summary>
        public static void FeedKeyDown(KeyCode key) => Key(key, key == KeyCode.Return || key == KeyCode.KeypadEnter ? '\n' : '\0');

        /// <summary>A key-up goes where key-downs go.</summary>
        public static void FeedKeyUp(KeyCode key)
        {
            var target = FocusedElement() ?? FrontRoot();
            if (target == null) return;
            using (var e = KeyUpEvent.GetPooled('\0', key, EventModifiers.None))
            {
                e.target = target;
                EventDispatch.Dispatch(e, target);
            }
        }

        private static VisualElement FrontRoot()
        {
            var panels = Panels();
            return panels.Count > 0 ? panels[panels.Count - 1].visualTree : null;
        }

        /// <summary>Typed characters go to the focused text field (UI Toolkit TextField or uGUI InputField).</summary>
        public static void FeedText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var focused = FocusedElement();
            if (focused != null)
            {
                foreach (char c in text)
                    if (!char.IsControl(c)) SendKey(focused, KeyCode.None, c, EventModifiers.None);
                return;
            }
            var field = FocusedInputField();
            if (field != null) field.text += text;
        }

        public static void PointerDown(Vector2 screenPosition, int button)
        {
            Vector2 p = ScreenToPanel(screenPosition);
            var target = PickTop(p);
            s_PressButton = button;
            s_PressTarget = target;
            s_UguiPress = null;
            if (target != null)
            {
                MoveFocusTo(target);
                using (var e = PointerDownEvent.Make(p, button, 1 << button, 1, EventModifiers.None))
                {
                    e.target = target;
                    EventDispatch.Dispatch(e, target);
                }
                return;
            }
            // no panel element under the pointer: focus leaves the panels; uGUI gets the press
            foreach (var panel in Panels()) ((Panel)panel).focusController.SwitchFocus(null);
            var g = UguiStandIn.RaycastTop(screenPosition);
            s_UguiPress = g != null ? g.gameObject : null;
            if (EventSystem.current != null && (s_UguiPress == null || HandlerOf(s_UguiPress) == null))
                EventSystem.current.SetSelectedGameObject(null);
        }

        public static void PointerUp(Vector2 screenPosition, int button)
        {
            Vector2 p = ScreenToPanel(screenPosition);
            var target = PickTop(p);
            var pressed = s_PressTarget;
            s_PressTarget = null;
            if (target != null || pressed != null)
            {
                var upTarget = target ?? pressed;
                using (var e = PointerUpEvent.Make(p, button, 0, 1, EventModifiers.None))
                {
                    e.target = upTarget;
                    EventDispatch.Dispatch(e, upTarget);
                }
                if (pressed != null && target != null && s_PressButton == button && (pressed == target || pressed.Contains(target) || target.Contains(pressed)))
                {
                    using (var c = ClickEvent.Make(p, button, 0, 1, EventModifiers.None))
                    {
                        c.target = pressed;
                        EventDispatch.Dispatch(c, pressed);
                    }
                }
                return;
            }
            var g = UguiStandIn.RaycastTop(screenPosition);
            if (g != null && s_UguiPress == g.gameObject && button == 0) UguiClick(g.gameObject, screenPosition);
            s_UguiPress = null;
        }

        /// <summary>Sends a key-down to the focused element (else the front panel's root).</summary>
        public static void Key(KeyCode key, char character = '\0', EventModifiers modifiers = EventModifiers.None)
        {
            var target = FocusedElement() ?? FrontRoot();
            if (target != null) SendKey(target, key, character, modifiers);
            if (FocusedElement() != null) return;
            var field = FocusedInputField();
            if (field == null) return;
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) field.DeactivateInputField();
            else if (key == KeyCode.Backspace && field.text.Length > 0) field.text = field.text.Substring(0, field.text.Length - 1);
        }

        private static void SendKey(VisualElement target, KeyCode key, char c, EventModifiers mods)
        {
            using (var e = KeyDownEvent.GetPooled(c, key, mods))
            {
                e.target = target;
                EventDispatch.Dispatch(e, target);
            }
        }

        /// <summary>Focus goes to the nearest focusable ancestor of the pressed element (none: focus is dropped).</summary>
        private static void MoveFocusTo(VisualElement target)
        {
            var panel = target.m_Panel;
            if (panel == null) return;
            Focusable f = null;
            for (var e = target; e != null; e = e.hierarchy.parent)
                if (e.canGrabFocus) { f = e; break; }
            foreach (var other in Panels()) if (other != panel) ((Panel)other).focusController.SwitchFocus(null);
            panel.focusController.SwitchFocus(f);
        }

        // ---------------------------------------------------------------- host helpers

        /// <summary>
        /// The front-most shown element whose name equals s, else whose text (button/label, field/toggle label; rich-text tags
        /// stripped, trimmed) equals s, else whose text contains s (ignoring case). A label inside a control stands for the control.
        /// </summary>
        public static VisualElement FindByNameOrText(string s)
        {
            var roots = Roots();
            for (int pass = 0; pass < 3; pass++)
                for (int i = roots.Count - 1; i >= 0; i--)
                {
                    var hit = Find(roots[i], s, pass);
                    if (hit != null) return hit;
                }
            return null;
        }

        private static VisualElement Find(VisualElement root, string s, int pass)
        {
            VisualElement best = null;
            Walk(root, e =>
            {
                if (!IsShown(e)) return false;
                string t = pass == 0 ? null : TextOf(e);
                bool match = pass == 0 ? e.name == s
                    : pass == 1 ? string.Equals(t?.Trim(), s, StringComparison.Ordinal)
                    : t != null && t.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
                if (match) best = Control(e);
                return true;
            });
            return best;
        }

        private static VisualElement Control(VisualElement e)
        {
            for (var p = e; p != null; p = p.hierarchy.parent)
                if (p is Button || p is Toggle || p is TextField || p is Slider || p is SliderInt || p is DropdownField) return p;
            return e;
        }

        /// <summary>Pre-order, so a later match (drawn above) wins; visit returns false to skip a subtree.</summary>
        private static void Walk(VisualElement e, Func<VisualElement, bool> visit)
        {
            if (!visit(e) || e.m_Children == null) return;
            foreach (var c in e.m_Children.ToArray()) Walk(c, visit);
        }

        private static bool IsShown(VisualElement e) =>
            !(e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None)
            && !(e.style.visibility.keyword == StyleKeyword.Undefined && e.style.visibility.value == Visibility.Hidden);

        private static string TextOf(VisualElement e)
        {
            switch (e)
            {
                case TextElement t: return TextMetrics.StripTags(t.text);
                case TextField f: return f.label;
                case Toggle g: return g.label;
                default: return null;
            }
        }

        /// <summary>Clicks an element as a left press and release on its centre: focus, pointer down/up, click (Button.clicked runs when enabled).</summary>
        public static bool Click(VisualElement element)
        {
            if (element == null || element.panel == null) return false;
            Vector2 c = element.worldBound.center;
            MoveFocusTo(element);
            using (var e = PointerDownEvent.Make(c, 0, 1, 1, EventModifiers.None)) { e.target = element; EventDispatch.Dispatch(e, element); }
            using (var e = PointerUpEvent.Make(c, 0, 0, 1, EventModifiers.None)) { e.target = element; EventDispatch.Dispatch(e, element); }
            using (var e = ClickEvent.Make(c, 0, 0, 1, EventModifiers.None)) { e.target = element; EventDispatch.Dispatch(e, element); }
            return true;
        }

        /// <summary>Clicks a UI Toolkit element found by name or text, else a uGUI Button/InputField found by object name or caption.</summary>
        public static bool ClickByNameOrText(string s)
        {
            var e = FindByNameOrText(s);
            if (e != null) return Click(e);
            var go = FindUgui(s);
            if (go == null) return false;
            UguiClick(go, Vector2.zero);
            return true;
        }

        /// <summary>Focuses a text field and types the text key by key ('\n' presses Enter), as a player would.</summary>
        public static bool TypeText(TextField field, string text)
        {
            if (field == null || field.panel == null) return false;
            MoveFocusTo(field);
            foreach (char c in text ?? string.Empty)
            {
                if (c == '\n') SendKey(field, KeyCode.Return, '\n', EventModifiers.None);
                else SendKey(field, KeyCode.None, c, EventModifiers.None);
            }
            return true;
        }

        /// <summary>Types into a field found by name or label (a UI Toolkit TextField, else a uGUI InputField by object name); '\n' presses Enter.</summary>
        public static bool TypeText(string fieldNameOrLabel, string text)
        {
            var e = FindByNameOrText(fieldNameOrLabel);
            var tf = e as TextField ?? e?.GetFirstAncestorOfType<TextField>() ?? e?.Q<TextField>();
            if (tf != null) return TypeText(tf, text);
            var go = FindUgui(fieldNameOrLabel);
            var field = go != null ? go.GetComponent<InputField>() : null;
            if (field == null) return false;
            field.ActivateInputField();
            foreach (char c in text ?? string.Empty)
            {
                if (c == '\n') field.DeactivateInputField();
                else field.text += c;
            }
            return true;
        }

        /// <summary>Every shown text: UI Toolkit documents back to front (indented by depth, controls tagged with their name),
        /// then the uGUI Text of active canvases.</summary>
        public static string DumpText()
        {
            var sb = new StringBuilder();
            foreach (var root in Roots()) DumpRec(root, sb, 0);
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!canvas.isActiveAndEnabled || canvas.rootCanvas != canvas) continue;
                foreach (var t in canvas.GetComponentsInChildren<Text>())
                {
                    if (!t.isActiveAndEnabled || string.IsNullOrEmpty(t.text) || !CanvasGroupsAllow(t.transform, g => g.alpha > 0f)) continue;
                    sb.Append("[ugui ").Append(t.transform.parent != null ? t.transform.parent.name : t.gameObject.name).Append("] ")
                      .AppendLine(TextMetrics.StripTags(t.text).Replace("\n", " / "));
                }
            }
            foreach (string label in GUI.Labels) sb.Append("[gui] ").AppendLine(label.Replace("\n", " / "));
            return sb.ToString();
        }

        /// <summary>The shown text under one element.</summary>
        public static string DumpText(VisualElement root)
        {
            var sb = new StringBuilder();
            DumpRec(root, sb, 0);
            return sb.ToString();
        }

        private static string Tag(string kind, VisualElement e, string extra = null) =>
            "[" + kind + (string.IsNullOrEmpty(e.name) ? "" : " " + e.name) + (e.enabledInHierarchy ? "" : " disabled") + (extra ?? "") + "] ";

        private static void DumpRec(VisualElement e, StringBuilder sb, int depth)
        {
            if (!IsShown(e)) return;
            string line = null;
            switch (e)
            {
                case TextField f:
                    line = Tag("field", e) + (string.IsNullOrEmpty(f.label) ? "" : f.label + ": ") + f.text;
                    break;
                case Button b:
                    line = Tag("button", e) + TextMetrics.StripTags(b.text);
                    break;
                case Toggle t:
                    line = Tag("toggle", e, t.value ? " on" : " off") + t.label;
                    break;
                case Slider s:
                    line = Tag("slider", e) + s.value;
                    break;
                case TextElement te when !string.IsNullOrEmpty(te.text):
                    line = TextMetrics.StripTags(te.text).Replace("\n", " / ");
                    break;
            }
            if (line != null) sb.Append(' ', depth * 2).AppendLine(line);
            if (e is TextField || e is Toggle || e is Slider) return;
            if (e.m_Children != null)
                foreach (var c in e.m_Children.ToArray()) DumpRec(c, sb, line != null ? depth + 1 : depth);
        }

        // ---------------------------------------------------------------- uGUI

        private static IPointerClickHandler HandlerOf(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
                foreach (var h in t.GetComponents<IPointerClickHandler>())
                    if (!(h is Behaviour b) || b.isActiveAndEnabled) return h;
            return null;
        }

        /// <summary>A left click on a uGUI object: the nearest click handler up the hierarchy (Button.onClick, InputField focus).</summary>
        private static void UguiClick(GameObject go, Vector2 screenPosition)
        {
            var h = HandlerOf(go);
            if (h == null) return;
            if (EventSystem.current != null && h is Component c && c.GetComponent<InputField>() == null) EventSystem.current.SetSelectedGameObject(c.gameObject);
            h.OnPointerClick(new PointerEventData(EventSystem.current) { position = screenPosition, button = PointerEventData.InputButton.Left, clickCount = 1 });
        }

        private static GameObject FindUgui(string s)
        {
            GameObject byText = null;
            foreach (var sel in Object.FindObjectsByType<Selectable>(FindObjectsSortMode.None))
            {
                if (!sel.isActiveAndEnabled || !CanvasGroupsAllow(sel.transform, g => g.interactable && g.blocksRaycasts)) continue;
                if (sel.gameObject.name == s) return sel.gameObject;
                var label = sel.GetComponentInChildren<Text>();
                if (byText == null && label != null && TextMetrics.StripTags(label.text).Trim() == s) byText = sel.gameObject;
            }
            return byText;
        }

        /// <summary>Whether each enabled CanvasGroup on the object or an ancestor passes the test (alpha 0 is not on screen; a non-interactable or non-blocking group takes no clicks).</summary>
        private static bool CanvasGroupsAllow(Transform t, Func<CanvasGroup, bool> test)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !test(g)) return false;
            }
            return true;
        }
    }
}
