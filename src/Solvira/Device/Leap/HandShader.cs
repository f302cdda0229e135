/*
 * Pushes per-frame hand settings into the material of a hand renderer and of an optional blocker
 * renderer. Start caches the config for the detected tracking technology from HandsManager and the
 * blocker's renderer. Update then finds the hand renderer lazily and writes skin, mirror and
 * elbow-fade values every frame, reading the global Variables and the HandsManager singleton.
 */
using UnityEngine;
using static Solvira.Device.Leap.HandsManager;

namespace Solvira.Device.Leap
{
    public class HandShader : MonoBehaviour
    {
        private HandShaderConfig shaderConfig;
        public Transform elbow;
        public Hand handSide;
        public bool hideSkin = false;
        public bool isMirrored;
        protected Renderer _renderer;
        
        [SerializeField]
        private GameObject _handBlocker;
        private Renderer _handBlockerRenderer;

        // Start is called before the first frame update
        protected virtual void Start()
        {
            shaderConfig = GetCurrentHandShaderConfig();
            _handBlockerRenderer = _handBlocker ? _handBlocker.GetComponentInChildren<Renderer>() : null;
            // Runs one pass right away; Update reads shaderConfig, so this call must come after
            // the lookup above.
            Update();
        }

        // Update is called once per frame
        protected virtual void Update()
        {
            if(!_renderer)
                _renderer = GetComponentInChildren<Renderer>();
            ApplyConfigToRenderer(_renderer, true);
            // The blocker gets the same skin and mirror values but no elbow values, since it has
            // no elbow of its own.
            ApplyConfigToRenderer(_handBlockerRenderer, false);
            // The blocker is only ever switched off here. With a config whose isMaskingHandInside
            // is false, this class keeps it hidden from then on.
            if(_handBlocker != null && !shaderConfig.isMaskingHandInside)
            {
                _handBlocker.SetActiveIfNeeded(false);
            }
        }
        
        private void ApplyConfigToRenderer(Renderer renderer, bool includeElbow)
        {
            if(renderer){
                renderer.material.SetFloat("_lerpSkinTextures", Variables.SkinBlending);
                // Hidden skin, or a HandSkin of None, turns the base colour to a 0.7 grey and sets
                // _hideSkin to 1; otherwise the colour is white and the flag is 0.
                renderer.material.SetColor("_mainColor", hideSkin || Variables.HandSkin == SkinType.None ? new Color(0.7f, 0.7f, 0.7f) : Color.white);
                renderer.material.SetInt("_hideSkin", hideSkin || Variables.HandSkin == SkinType.None ? 1 : 0);
                renderer.material.SetInt("_mirrorEnabled", Singleton<HandsManager>.Instance.mirrorEnabled && Variables.MainHandVisibility != HandVisibility.Hidden ? 1 : 0);
                renderer.material.SetVector("_mirrorOrigin", Singleton<HandsManager>.Instance.MirrorPosition);
                // Sign of the normal: a left hand gives +1 and a right hand −1, and a mirrored
                // hand flips it again. For example, a right hand with isMirrored set gets (−1)(−1)
                // = +MirrorDirection.
                renderer.material.SetVector("_mirrorNormal", (handSide == Hand.Left ? 1 : -1) * (isMirrored ? -1 : 1) * Singleton<HandsManager>.Instance.MirrorDirection);

                if(includeElbow)
                {
                    if (elbow) {
                        // Elbow values go to sharedMaterial, so they reach every renderer using
                        // that material, while the lines above write to this renderer's own
                        // material instance.
                        renderer.sharedMaterial.SetVector("_elbowPosition", elbow.position);
                    }

                    renderer.sharedMaterial.SetFloat("_startElbowFade", shaderConfig.GetElbowFade());
                    renderer.sharedMaterial.SetFloat("_elbowFadeDistance", shaderConfig.elbowFadeDistance);
                    renderer.sharedMaterial.SetFloat("_fadeDistance", shaderConfig.fadeDistance);
                }
            }
        }


    }
}
