/*
 * Keeps a city assignment panel on screen by shrinking its content frame and moving it vertically,
 * so that the span from the header's top to the clip's bottom fits inside the safe area. The top
 * edge of that area is lowered below any visible resource counter that overlaps the header
 * horizontally. Bind attaches or reuses one component on the content frame, undoes any earlier
 * adjustment, and records the frames and the launcher that owns the fit. LateUpdate measures again
 * about every 0.12 seconds of unscaled time and turns itself off once the launcher is gone or
 * inactive; turning off restores the frame. The applied factor and shift are kept, so each pass
 * measures in unscaled terms and applies only the difference.
 */
using System.Collections.Generic;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;
namespace WorkerPresets
{
    // Scales and shifts the assignment panel so it stays inside the safe area, below any resource counters above its header.
    internal sealed class AssignmentPanelFit : MonoBehaviour
    {
        /// <summary>
        /// Reused on every check by GetComponentsInChildren, so no new list is allocated per pass.
        /// </summary>
        private readonly List<Graphic> counters = new List<Graphic>();
        /// <summary>
        /// Reused four-slot buffer for GetWorldCorners, where index 0 is bottom-left and index 2 is
        /// top-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private RectTransform frame, panel, ribbon;
        private Transform owner;
        private Transform resourceBar;
        /// <summary>
        /// Scale multiplier currently applied to the frame's localScale; 1 means untouched, and
        /// Restore divides it back out.
        /// </summary>
        private float factor = 1f;
        /// <summary>
        /// Vertical offset currently added to the frame's anchoredPosition, in the parent's local
        /// units.
        /// </summary>
        private float shift;
        private float nextCheck;
        /// <summary>
        /// Expects the selection's parent to be the clip, and the clip's parent to be the content
        /// holding HeaderContainer/Header; otherwise it returns and changes nothing. Restore runs
        /// before the fields are overwritten, so any factor and shift come off the previous frame
        /// first. Setting nextCheck to 0 makes the next LateUpdate measure at once.
        /// </summary>
        internal static void Bind(Transform selection, Transform launcher)
        {
            RectTransform clip = selection.parent as RectTransform;
            RectTransform content = clip?.parent as RectTransform;
            RectTransform header = content?.Find("HeaderContainer/Header") as RectTransform;
            if (!content || !header)
            {
                return;
            }
            AssignmentPanelFit fit = content.GetComponent<AssignmentPanelFit>() ?? content.gameObject.AddComponent<AssignmentPanelFit>();
            fit.Restore();
            fit.frame = content;
            fit.panel = clip;
            fit.ribbon = header;
            fit.owner = launcher;
            fit.resourceBar = FindObjectOfType<UIHeader>()?.transform.Find("PanelResources");
            fit.nextCheck = 0f;
            fit.enabled = true;
        }

        private void OnDisable()
        {
            Restore();
        }

        /// <summary>
        /// Divides the scale and subtracts the shift, returning localScale and anchoredPosition to
        /// their values before fitting; does nothing to the frame if it is destroyed or untouched.
        /// </summary>
        private void Restore()
        {
            if (frame && (factor != 1f || shift != 0f))
            {
                frame.localScale /= factor;
                frame.anchoredPosition -= Vector2.up * shift;
            }
            factor = 1f;
            shift = 0f;
        }

        /// <summary>
        /// Gives a screen-space rectangle built from the bottom-left and top-right world corners;
        /// the camera is null for overlay canvases.
        /// </summary>
        private Rect Bounds(RectTransform rect, Camera camera)
        {
            rect.GetWorldCorners(corners);
            Vector2 low = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            Vector2 high = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            return Rect.MinMaxRect(low.x, low.y,
                                   high.x, high.y);
        }

        private void LateUpdate()
        {
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                // Turning itself off also triggers OnDisable, which undoes the fit.
                enabled = false;
                return;
            }
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            nextCheck = Time.unscaledTime + 0.12f;
            Canvas canvas = frame.GetComponentInParent<Canvas>().rootCanvas;
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Rect top = Bounds(ribbon, camera);
            Rect panelBounds = Bounds(panel, camera);
            // Dividing by factor gives the unscaled height; for example, 400 px measured at factor
            // 0.8 gives 500.
            float height = (top.yMax - panelBounds.yMin) / factor;
            if (height <= 0f)
            {
                return;
            }
            Rect safe = Screen.safeArea;
            float topEdge = safe.yMax;
            float bottomEdge = safe.yMin;
            if (resourceBar)
            {
                resourceBar.GetComponentsInChildren(false, counters);
                foreach (Graphic counter in counters)
                {
                    if (!counter.isActiveAndEnabled || counter.color.a <= 0f)
                    {
                        continue;
                    }
                    Rect counterBounds = Bounds(counter.rectTransform, camera);
                    // Only counters in the upper half of the safe area that overlap the header
                    // horizontally lower the top edge.
                    if (counterBounds.yMin > safe.center.y && counterBounds.xMax > top.xMin && counterBounds.xMin < top.xMax)
                    {
                        topEdge = Mathf.Min(topEdge, counterBounds.yMin);
                    }
                }
            }
            // An 8-unit canvas margin, converted to screen pixels through the canvas scale factor.
            float margin = 8f * canvas.scaleFactor;
            topEdge -= margin;
            bottomEdge += margin;
            if (topEdge <= bottomEdge)
            {
                return;
            }
            // Never enlarges; for example, 450 px available for a 500 px height gives 0.9.
            float target = Mathf.Min(1f, (topEdge - bottomEdge) / height);
            Transform home = frame.parent;
            // Screen pixels per local unit upward in the parent's space, used to turn pixel
            // offsets into anchoredPosition units.
            float unit = RectTransformUtility.WorldToScreenPoint(camera, home.TransformPoint(Vector3.up)).y - RectTransformUtility.WorldToScreenPoint(camera, home.position).y;
            if (unit <= 0f)
            {
                return;
            }
            float anchor = RectTransformUtility.WorldToScreenPoint(camera, frame.position).y;
            // Screen y of the frame's pivot with the current shift taken out.
            float flush = anchor - shift * unit;
            // Predicted screen y of the header top and clip bottom after scaling about the pivot
            // to target, before any shift.
            float high = flush + (top.yMax - anchor) * target / factor;
            float low = flush + (panelBounds.yMin - anchor) * target / factor;
            // Moves up just enough to lift the bottom above bottomEdge, capped so the top stays
            // below topEdge, and is zero when both already fit. For example, low 20, bottomEdge
            // 40, high 900 and topEdge 950 give a 20 px rise.
            float wanted = Mathf.Clamp(0f, bottomEdge - low, topEdge - high) / unit;
            // Skips tiny changes, so the transforms are not rewritten for jitter on every check.
            if (Mathf.Abs(target - factor) < 0.001f && Mathf.Abs(wanted - shift) < 0.25f)
            {
                return;
            }
            // Multiplying by the ratio swaps the old factor for the target.
            frame.localScale *= target / factor;
            frame.anchoredPosition += Vector2.up * (wanted - shift);
            factor = target;
            shift = wanted;
        }
    }
}
