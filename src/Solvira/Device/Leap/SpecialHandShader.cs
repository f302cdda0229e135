using UnityEngine;

namespace Solvira.Device.Leap
{
    [ExecuteAlways]
    public class SpecialHandShader : HandShader
    {
        // Start is called before the first frame update
        protected override void Start()
        {
            base.Start();
            // Set after base.Start. The Update that base.Start runs is therefore the one frame
            // that still uses the old hideSkin value.
            hideSkin = true;
        }

        // Update is called once per frame
        protected override void Update()
        {
            base.Update();
            if (Singleton<HandsManager>.Instance.specialHands)
            {
                // Written after base.Update so this tint takes the place of the grey or white
                // colour set there. It is written to the shared material.
                _renderer.sharedMaterial.SetColor("_mainColor", new Color(0.9f, 0.85f, 0.65f));
            }
        }
    }
}
