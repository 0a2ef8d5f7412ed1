// Stand-in for the Unity engine (renderers, meshes, lights, particle systems, trails): plain data holders, no rendering.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;

        public bool forceRenderingOff;
        /// <summary>
        /// A plain field in this stub, unlike Unity, where reading material makes and assigns a
        /// copy of the shared material.
        /// </summary>
        public Material material;
        public Bounds bounds;
        public Bounds localBounds;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting = true;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// A separate field in this stub, unlike Unity, where reading mesh duplicates the shared
        /// mesh.
        /// </summary>
        public Mesh mesh;
    }

    public sealed class Light : Behaviour
    {
    }

    public sealed class ParticleSystem : Component
    {
        private bool m_playing = true;
        private bool m_paused;
        internal bool m_emissionEnabled = true;

        /// <summary>A view onto the system's emission settings, as in the engine: a struct whose setters reach the system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;

            internal EmissionModule(ParticleSystem system)
            {
                m_system = system;
            }

            public bool enabled
            {
                get { return m_system.m_emissionEnabled; }
                set { m_system.m_emissionEnabled = value; }
            }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public bool isPlaying
        {
            get { return m_playing; }
        }

        public bool isPaused
        {
            get { return m_paused; }
        }

        public void Play(bool withChildren)
        {
            m_playing = true;
            m_paused = false;
            if (withChildren)
            {
                ForChildren(p => p.Play(false));
            }
        }

        public void Pause(bool withChildren)
        {
            m_playing = false;
            m_paused = true;
            if (withChildren)
            {
                ForChildren(p => p.Pause(false));
            }
        }

        /// <summary>
        /// stopBehavior changes nothing here, as there are no particles; in Unity,
        /// StopEmittingAndClear also removes live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            m_paused = false;
            if (withChildren)
            {
                ForChildren(p => p.Stop(false, stopBehavior));
            }
        }

        private void ForChildren(System.Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(p, this))
                {
                    action(p);
                }
            }
        }
    }

    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin
        {
            get { return m_Origin; }
            set { m_Origin = value; }
        }

        public Vector3 direction
        {
            get { return m_Direction; }
            set { m_Direction = value.normalized; }
        }

        /// <summary>
        /// Internal in this stub, though GetPoint is public in Unity.
        /// </summary>
        internal Vector3 GetPoint(float distance)
        {
            return m_Origin + m_Direction * distance;
        }
    }

    /// <summary>Plain perspective projection from the camera's transform, field of view and pixel rect; nothing is drawn.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        /// <summary>
        /// A fixed 1920 by 1080 rect in this stub, unlike Unity, where it follows the screen and
        /// the camera's viewport rect.
        /// </summary>
        public Rect pixelRect = new Rect(0f, 0f, 1920f, 1080f);

        private float Aspect
        {
            get { return pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f; }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (local.z == 0f || tan == 0f)
            {
                return new Vector3(0.5f, 0.5f, local.z);
            }
            float x = local.x / (local.z * tan * Aspect);
            float y = local.y / (local.z * tan);
            return new Vector3(0.5f + 0.5f * x, 0.5f + 0.5f * y, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(pixelRect.x + v.x * pixelRect.width, pixelRect.y + v.y * pixelRect.height, v.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x * 2f - 1f) * tan * Aspect, (pos.y * 2f - 1f) * tan, 1f);
            Vector3 direction = transform.rotation * local.normalized;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }
}
