/*
 * Computes how far back along its view direction a camera with a given rotation must sit from a
 * focus point so that the eight corners of a box around the table fit inside its frustum. The box
 * spans ±1.3 on x, ±0.74 on z, and heights -0.1 to 0.2.
 */
using UnityEngine;

namespace Seldavan
{
    public static class CameraFraming
    {
        private const float TableX = 1.3f;
        private const float TableZ = .74f;

        public static float RequiredDistance(Quaternion rotation, Vector3 focus, float verticalFieldOfView, float aspect, float padding = 1.065f)
        {
            float vertical = Mathf.Tan(verticalFieldOfView * Mathf.Deg2Rad * .5f);
            // The aspect is floored at 0.1 so that a near-zero aspect cannot shrink the horizontal
            // half-angle toward zero.
            float horizontal = vertical * Mathf.Max(.1f, aspect);
            Vector3 right = rotation * Vector3.right, up = rotation * Vector3.up, forward = rotation * Vector3.forward;
            float distance = .5f;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            for (int height = 0; height <= 1; height++)
            {
                Vector3 point = new Vector3(sx * TableX, height == 0 ? -.1f : .2f, sz * TableZ) - focus;
                float depth = Vector3.Dot(point, forward);
                // Each corner needs enough distance for its padded sideways offset to fit within
                // the frustum's half-width, less its own depth along forward. Taking the maximum
                // over all corners and both axes fits every one, with 0.5 as the floor.
                distance = Mathf.Max(distance, Mathf.Abs(Vector3.Dot(point, right)) * padding / horizontal - depth);
                distance = Mathf.Max(distance, Mathf.Abs(Vector3.Dot(point, up)) * padding / vertical - depth);
            }
            return distance;
        }
    }
}
