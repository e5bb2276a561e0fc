/*
 * Wraps a UI GameObject so it works as a button. Setting root records the object's current x scale
 * as its rest scale and caches a child named "Text". SetClickHandler makes sure the object has a
 * Graphic that raycasts can hit, and that it has pointer click, down and up components. After
 * that, pointer down enlarges the object by amp, pointer up restores the rest scale, and a click
 * calls the most recently set handler.
 */
using UnityEngine;
using UnityEngine.UI;

using System;

namespace Shell
{
    public class Click
    {
        public Click(GameObject go)
        {
            root = go;
        }

        Graphic _clickObj;

        Action _handler;

        MsgOnPointerClick _msgClick;
        MsgOnPointerDown _msgDown;
        MsgOnPointerUp _msgUp;

        float _oldScale;

        GameObject _root;
        public GameObject root
        {
            get
            {
                return _root;
            }
            set
            {
                _root = value;
                // A null root skips this setup, so _oldScale and _txt keep their earlier values.
                if (_root != null)
                {
                    // The rest scale is read from x only. For example, 0.8 here makes a press
                    // scale the object to 0.88 with the default amp of 1.1.
                    _oldScale = scale;
                    Transform tx = rt.FindChild("Text");
                    if (tx != null)
                    {
                        _txt = tx.GetComponent<Text>();
                    }
                }
            }
        }

        Text _txt;
        public string text
        {
            set
            {
                // Ignored when root had no child named Text.
                if (_txt != null)
                {
                    _txt.text = value;
                }
            }
        }

        float _amp = 1.1f;
        public float amp
        {
            // Read at each pointer down, so a change takes effect on the next press.
            set
            {
                _amp = value;
            }
        }

        RectTransform _rt;
        public RectTransform rt
        {
            get
            {
                // Fetched once from root and then kept.
                if (_rt == null)
                {
                    _rt = root.GetComponent<RectTransform>();
                }
                return _rt;
            }
        }

        public float scale
        {
            get
            {
                return rt.localScale.x;
            }
            set
            {
                RectTransform rt = this.rt;
                Vector3 localScale = rt.localScale;
                // Sets x and y to the same value and leaves z as it was.
                localScale.x = value;
                localScale.y = value;
                rt.localScale = localScale;
            }
        }

        void AddEventTrigger()
        {
            // Components already on root are reused before new ones are added, so repeated calls
            // don't stack duplicates.
            if (_msgClick == null)
            {
                _msgClick = root.GetComponent<MsgOnPointerClick>();
                if (_msgClick == null)
                {
                    _msgClick = root.AddComponent<MsgOnPointerClick>();
                }
            }
            if (_msgDown == null)
            {
                _msgDown = root.GetComponent<MsgOnPointerDown>();
                if (_msgDown == null)
                {
                    _msgDown = root.AddComponent<MsgOnPointerDown>();
                }
            }
            if (_msgUp == null)
            {
                _msgUp = root.GetComponent<MsgOnPointerUp>();
                if (_msgUp == null)
                {
                    _msgUp = root.AddComponent<MsgOnPointerUp>();
                }
            }

            _msgClick.SetHandler(
                delegate (UnityEngine.EventSystems.PointerEventData e)
                {
                    // _handler is read when the click happens, so a later SetClickHandler changes
                    // what a click runs without registering again.
                    if (_handler != null)
                    {
                        _handler();
                    }
                }
            );

            _msgDown.SetHandler(
                delegate(UnityEngine.EventSystems.PointerEventData e)
                {
                    scale = _amp * _oldScale;
                }
            );

            _msgUp.SetHandler(
                delegate(UnityEngine.EventSystems.PointerEventData e)
                {
                    scale = _oldScale;
                }
            );
        }

        public virtual void SetClickHandler(Action handler)
        {
            GetImg();

            AddEventTrigger();

            _handler = handler;
        }

        void GetImg()
        {
            // A Graphic is needed for the object to receive raycasts. When none exists, an Image
            // with a null sprite and zero alpha is added: it is invisible but can still be hit.
            if (_clickObj == null)
            {
                _clickObj = root.GetComponent<Graphic>();
                if (_clickObj == null)
                {
                    Image img = root.AddComponent<Image>();
                    img.sprite = null;
                    Color c = img.color;
                    c.a = 0;
                    img.color = c;
                    _clickObj = img;
                }
            }
        }

        public bool interactable
        {
            get
            {
                GetImg();
                // raycastTarget decides whether pointer raycasts reach this object, so setting it
                // false stops both clicks and press scaling.
                return _clickObj.raycastTarget;
            }
            set
            {
                GetImg();
                _clickObj.raycastTarget = value;
            }
        }
    }
}
