using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    // Damage number (or a short message) floating up from a point in the
    // world. Drawn on a small world-space canvas that turns with the
    // camera rig's yaw and stays upright.
    public sealed class FloatingDamageNumber : MonoBehaviour
    {
        // 320x80 local canvas at this scale is a ~6.4 x 1.6-unit plate.
        const float WorldSpaceCanvasScale = 0.02f;
        // Font for damage numbers; null falls back to the engine's
        // built-in "LegacyRuntime.ttf" in bold.
        public static Font NumberFont;
        // Font for message floaters; same fallback.
        public static Font TextFont;

        // While set, every floater destroys itself on its next Update.
        public static bool Hidden;

        Text _text;
        CameraRigController _cameraRig;
        Vector3 _startPosition;
        float _elapsed;
        bool _isDamage;
        float _side, _lifetime, _baseAlpha;
        Vector3 _baseScale;

        public static FloatingDamageNumber Spawn(DamageNumberSpec spec, Vector3 worldPosition, CameraRigController cameraRig, float side = 1f)
        {
            // Damage floaters get a 4-unit outline at canvas scale; the pop and side drift come
            // from DamageNumberMotion, and they live 1.15 s.
            var num = SpawnInternal(spec.Text, spec.Color, spec.Size, NumberFont, 4f,
                                    worldPosition, cameraRig);
            num._isDamage = true;
            num._side = side;
            num._lifetime = DamageNumberMotion.LifetimeSeconds;
            return num;
        }

        /// <summary>
        /// Plain damage floater with side 1, formatted by DamageNumberSpec.ForAmount.
        /// </summary>
        public static FloatingDamageNumber Spawn(int amount, Vector3 worldPosition, CameraRigController cameraRig)
        {
            return Spawn(DamageNumberSpec.ForAmount(amount), worldPosition, cameraRig);
        }

        public static FloatingDamageNumber SpawnHeal(int amount, Vector3 worldPosition,
                                                     CameraRigController cameraRig, float side = 1f)
        {
            return Spawn(DamageNumberSpec.Heal(amount), worldPosition, cameraRig, side);
        }

        public static FloatingDamageNumber SpawnAbsorb(int amount, Vector3 worldPosition,
                                                       CameraRigController cameraRig, float side = 1f)
        {
            return Spawn(DamageNumberSpec.Absorb(amount), worldPosition, cameraRig, side);
        }

        public static FloatingDamageNumber SpawnText(string message, Color color, Vector3 worldPosition,
                                                     CameraRigController cameraRig)
        {
            // Messages use a fixed 32-point size and a thinner 2-unit outline.
            var num = SpawnInternal(message, color, 32, TextFont, 2f, worldPosition, cameraRig);
            num._isDamage = false;   // a word rises and fades, no pop
            num._lifetime = 0.9f;
            return num;
        }

        static FloatingDamageNumber SpawnInternal(string label, Color color, int fontSize, Font font,
                                                  float outlineDistance, Vector3 worldPosition,
                                                  CameraRigController cameraRig)
        {
            // The label goes into the object name, so each floater can be picked out in the
            // hierarchy.
            var go = new GameObject("FloatingText_" + label);
            go.transform.position = worldPosition;
            // The spawn scale is captured later as _baseScale, so the damage pop scales relative
            // to it.
            go.transform.localScale = Vector3.one * WorldSpaceCanvasScale;

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 6; // over sprites and cast FX
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(320f, 80f);

            // Legacy UI.Text, the same path the HUD uses.
            var text = go.AddComponent<Text>();
            // The given font, or the engine's built-in one in bold.
            text.font = font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = fontSize;
            // Bold only on the built-in fallback; a custom font keeps its own weight.
            text.fontStyle = font != null ? FontStyle.Normal : FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = false; // amounts can be "<", ">", "&"
            text.raycastTarget = false;
            text.color = color;
            text.text = label;

            // Two outlines stack, one at full and one at half distance, so the edge reads at both
            // offsets; useGraphicAlpha lets them fade with the text.
            var outline = go.AddComponent<Outline>();
            outline.effectColor = DamageNumberSpec.Outline;
            outline.effectDistance = new Vector2(outlineDistance, -outlineDistance);
            outline.useGraphicAlpha = true;
            var outlineFar = go.AddComponent<Outline>();
            outlineFar.effectColor = DamageNumberSpec.Outline;
            outlineFar.effectDistance = new Vector2(outlineDistance * 0.5f, -outlineDistance * 0.5f);
            outlineFar.useGraphicAlpha = true;

            var num = go.AddComponent<FloatingDamageNumber>();
            num._text = text;
            num._cameraRig = cameraRig;
            num._startPosition = worldPosition;
            // Fading multiplies the spec's own alpha, so a translucent colour stays proportionally
            // translucent.
            num._baseAlpha = color.a;
            num._baseScale = go.transform.localScale;
            // Defaults for a message; the damage Spawn overrides side and lifetime afterwards.
            num._side = 1f;
            num._lifetime = 0.9f;
            return num;
        }

        void Update()
        {
            // Checked before any motion, so hiding clears every live floater within one frame.
            if (Hidden) { Destroy(gameObject); return; }
            _elapsed += Time.deltaTime;
            // The clamp holds t at 1 during the last frame, where elapsed may overshoot the
            // lifetime.
            var t = Mathf.Clamp01(_elapsed / _lifetime);

            // Yaw only: the plate turns with the camera rig's heading and
            // stays upright.
            var yaw = _cameraRig != null && _cameraRig.IsReady ? _cameraRig.YawDegrees : 0f;
            var facing = Quaternion.Euler(0f, yaw, 0f);
            transform.rotation = facing;

            float alpha;
            if (_isDamage)
            {
                var frame = DamageNumberMotion.Sample(t, _side);
                // Sideways drift follows the plate's yaw, so it stays screen-horizontal as the
                // camera turns.
                transform.position = _startPosition + Vector3.up * frame.Rise + facing * Vector3.right * frame.Sideways;
                transform.localScale = _baseScale * frame.Scale;
                alpha = frame.Alpha;
            }
            else
            {
                // A message rises one unit over its life and fades linearly; for example, at t =
                // 0.5 it is 0.5 up at half alpha.
                transform.position = _startPosition + Vector3.up * t;
                alpha = 1f - t;
            }

            var color = _text.color;
            color.a = _baseAlpha * alpha;
            _text.color = color;

            // Destroyed only after the final frame at t = 1 has been drawn.
            if (_elapsed >= _lifetime)
                Destroy(gameObject);
        }
    }
}
