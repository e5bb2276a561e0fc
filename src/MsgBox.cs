/*
 * Shows two kinds of modal box built from the same prefab. One is a confirm box with a custom
 * button label and callback. The other is an error box that also sends the error text through
 * Framework.SendLog. Each kind allows one box at a time through its own static field, and a
 * request made while one is open is dropped.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
namespace Shell
{
    public class MsgBox
    {
        static GameObject _confirm;

        public MsgBox()
        {

        }

        public static void Create(string msg, string ok, Action cbk)
        {
            if (_confirm != null)
            {
                return;
            }
            GameObject confirm = GameObject.Instantiate(Resources.Load("Shell/MsgBox") as GameObject);
            confirm.name = "Confirm";
            _confirm = confirm;

            Transform txm = confirm.transform.FindChild("Text");
            Text txt = txm.GetComponent<Text>();
            txt.text = msg;

            GameObject go = GameObject.Find("/Global/Canvas");
            // worldPositionStays false keeps the prefab's local layout under the canvas.
            confirm.transform.SetParent(go.transform, false);

            Click buttonClick = new Click(_confirm.transform.FindChild("Button").gameObject);
            buttonClick.text = ok;
            buttonClick.SetClickHandler(delegate() 
            {
                if (_confirm != null)
                {
                    // The static is cleared before the callback runs, so the callback can open a
                    // new box.
                    GameObject.Destroy(_confirm);
                    _confirm = null;
                }
                if (cbk != null)
                {
                    cbk();
                }
            });
        }

        static GameObject _error;
        public static void ShowError(string condition, string stackTrace)
        {
            if (_error != null)
            {
                return;
            }

            string sendText = condition + "\n" + stackTrace;
            // Shows the condition together with a hex hash of condition plus stack trace, so the
            // on-screen code can be matched against the sent log.
            string tx = string.Format("{0}({1})", condition, sendText.GetHashCode().ToString("x2"));

            GameObject error = GameObject.Instantiate(Resources.Load("Shell/MsgBox") as GameObject);
            error.name = "Error";
            _error = error;

            Transform txm = error.transform.FindChild("Text");
            Text txt = txm.GetComponent<Text>();
            txt.text = tx;

            GameObject go = GameObject.Find("/Global/Canvas");
            error.transform.SetParent(go.transform, false);


            Canvas cs = error.GetComponent<Canvas>();
            // Raised one above the prefab's order, so an error box draws above a confirm box made
            // from the same prefab.
            cs.sortingOrder += 1;

            Click buttonClick = new Click(_error.transform.FindChild("Button").gameObject);
            buttonClick.text = "ok";
            buttonClick.SetClickHandler(delegate()
            {
                if (_error != null)
                {
                    GameObject.Destroy(_error);
                    _error = null;
                }
            });

            ThreadMB.RunOnMainThread(delegate () { Framework.SendLog(sendText); });
        }
    }
}
