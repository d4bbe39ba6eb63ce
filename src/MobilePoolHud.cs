using UnityEngine;

namespace Seldavan
{
    public sealed class MobilePoolHud : MonoBehaviour
    {
        bool soundOn = true;
        public string SoundLabel => UiLocalization.Translate(soundOn ? "Звук · включён" : "Звук · выключен");
    }
}
