// Stand-in for the game's CameraFollowTarget (the camera that frames its weighted targets): only the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class CameraFollowTarget : MonoBehaviour
{
    public class Target
    {
        public GameObject gameObject;
        public float Weight;
    }

    public List<Target> targets = new List<Target>();
    // The zoom runs from MinZoom to MaxZoom as the targets' spread grows to ZoomLimiter.
    public float MinZoom = 11f;
    public float MaxZoom = 13f;
    public float ZoomLimiter = 10f;
    public float targetDistance = 11f;
    public float distance = 11f;
    // A single object the camera looks at instead of its targets.
    public GameObject TargetCamera;
    public bool DisablePlayerLook;
    public bool IN_CONVERSATION;
    public bool SnappyMovement;
    public Vector3 CurrentOffset;
    private Vector3 offset;

    public void SetOffset(Vector3 offset)
    {
        this.offset = offset;
    }

    public bool Contains(GameObject target)
    {
        return targets.Exists(t => t.gameObject == target);
    }

    public void AddTarget(GameObject target, float weight)
    {
        if (target != null && !Contains(target))
            targets.Add(new Target { gameObject = target, Weight = weight });
    }

    public void RemoveTarget(GameObject target)
    {
        targets.RemoveAll(t => t.gameObject == target);
    }

    public void ResetTargetCamera(float duration)
    {
        TargetCamera = null;
    }

    // targetDistance is the distance the game sets (a conversation's close-up); outside a conversation the zoom
    // worked out from the targets' spread widens it, and the camera moves there through distance.
    private void LateUpdate()
    {
        Vector3 focus;
        float zoom = targetDistance;
        if (TargetCamera != null)
        {
            focus = TargetCamera.transform.position;
        }
        else
        {
            Vector3 sum = Vector3.zero;
            float weights = 0f;
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, 0f);
            Vector3 max = new Vector3(float.MinValue, float.MinValue, 0f);
            foreach (Target target in targets)
            {
                if (target == null || target.gameObject == null)
                    continue;
                Vector3 position = target.gameObject.transform.position;
                sum += position * target.Weight;
                weights += target.Weight;
                min = new Vector3(Mathf.Min(min.x, position.x), Mathf.Min(min.y, position.y), 0f);
                max = new Vector3(Mathf.Max(max.x, position.x), Mathf.Max(max.y, position.y), 0f);
            }
            if (weights <= 0f)
                return;
            focus = sum / weights;
            if (!IN_CONVERSATION)
            {
                float spread = Mathf.Max(max.x - min.x, max.y - min.y);
                zoom = Mathf.Max(targetDistance, Mathf.Lerp(MinZoom, MaxZoom, spread / ZoomLimiter));
            }
        }
        float step = SnappyMovement ? 1f : Time.deltaTime * 5f;
        CurrentOffset = Vector3.Lerp(CurrentOffset, offset, step);
        distance = Mathf.Lerp(distance, zoom, step);
        transform.position = focus + CurrentOffset + new Vector3(0f, 0f, -distance);
    }
}
