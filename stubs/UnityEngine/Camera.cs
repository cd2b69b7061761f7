// Stand-in for Unity's Camera: it keeps its settings, draws nothing, and projects points as a perspective camera would.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> _all = new();

        public Camera() => _all.Add(this);

        // Unity's is the enabled camera tagged MainCamera; the game makes a single camera, so the first one alive stands for it.
        public static Camera main
        {
            get
            {
                _all.RemoveAll(c => c == null);
                return _all.Find(c => c.enabled && c.gameObject.activeInHierarchy);
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }

        public void Render() { }

        // Pixels from the bottom left, and z the distance in front of the camera (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Quaternion rot = transform.rotation;
            Vector3 d = position - transform.position;
            float z = Vector3.Dot(d, rot * Vector3.forward);
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Math.PI / 360) / z;
            return new Vector3(Screen.width / 2f + Vector3.Dot(d, rot * Vector3.right) * f, Screen.height / 2f + Vector3.Dot(d, rot * Vector3.up) * f, z);
        }
    }
}
