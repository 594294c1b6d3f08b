// Stand-in for Unity's Camera: a plain pinhole projection over the Screen size; only what Cartografo calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Todas = new List<Camera>();

        public float fieldOfView = 60f;     // vertical, in degrees
        public float nearClipPlane = 0.3f;

        public Camera() { Todas.Add(this); }

        // The first active and enabled camera (there are no tags here).
        public static Camera main
        {
            get
            {
                Todas.RemoveAll(c => c.destroyed);
                return Todas.Find(c => c.isActiveAndEnabled);
            }
        }

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        private float Focal => pixelHeight / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        // z is the distance along the camera's forward axis, negative behind it.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = Focal;
            return new Vector3(pixelWidth / 2f + p.x * f / p.z, pixelHeight / 2f + p.y * f / p.z, p.z);
        }

    }
}
