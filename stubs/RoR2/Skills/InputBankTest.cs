// Stand-in for the host: the game's input bank (RoR2.InputBankTest): the buttons, move vector and aim
// a body's states read. Stand-in only: the host (example, tests) holds or taps buttons with
// Hold/Tap/Release; each fixed step, before behaviours tick, the held states are pushed into the buttons.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down;
            public bool wasDown;
            /// <summary>Set when this press has started something; cleared when the button is let go.</summary>
            public bool hasPressBeenClaimed;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        /// <summary>Stand-in only: the buttons the host can hold.</summary>
        public enum Button { Jump, Skill1, Skill2, Skill3, Skill4, Sprint, Interact }

        public ButtonState jump;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState sprint;
        public ButtonState interact;
        public ButtonState activateEquipment;

        public Vector3 moveVector;
        private Vector3 _aimDirection = Vector3.forward;
        public Vector3 aimDirection
        {
            get => _aimDirection;
            set { if (value.sqrMagnitude > 1e-12f) _aimDirection = value.normalized; }
        }

        private CharacterBody body;
        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        private readonly bool[] held = new bool[8];
        private readonly bool[] tapped = new bool[8];

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void OnEnable()
        {
            PlayerLoop.onFixedUpdate -= PushHeldStates;
            PlayerLoop.onFixedUpdate += PushHeldStates;
        }

        private void OnDisable()
        {
            PlayerLoop.onFixedUpdate -= PushHeldStates;
        }

        /// <summary>Stand-in only: holds (or lets go of) a button from the next fixed step on.</summary>
        public void Hold(Button button, bool isHeld = true) => held[(int)button] = isHeld;
        public void Release(Button button) => held[(int)button] = false;
        /// <summary>Stand-in only: presses a button for exactly one fixed step.</summary>
        public void Tap(Button button) => tapped[(int)button] = true;

        public ref ButtonState GetButton(Button button)
        {
            switch (button)
            {
                case Button.Jump: return ref jump;
                case Button.Skill1: return ref skill1;
                case Button.Skill2: return ref skill2;
                case Button.Skill3: return ref skill3;
                case Button.Skill4: return ref skill4;
                case Button.Sprint: return ref sprint;
                case Button.Interact: return ref interact;
                default: return ref activateEquipment;
            }
        }

        private void PushHeldStates()
        {
            if (!this || !isActiveAndEnabled) return;
            for (int i = 0; i < held.Length; i++)
            {
                GetButton((Button)i).PushState(held[i] || tapped[i]);
                tapped[i] = false;
            }
        }
    }
}
