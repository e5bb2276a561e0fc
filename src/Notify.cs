/*
 * Shows a notice panel from a prefab under the updater UI. Begin instantiates the panel and calls
 * Init, which fills in the title, an optional summary, a scrolling body and the button label from
 * the Json fields. Pressing the button destroys the panel and then runs the callback.
 */
using UnityEngine;
using UnityEngine.UI;

using System;

namespace Shell
{
    public class Notify : MonoBehaviour
    {
        Action _cbk;
        public Notify()
        {

        }

        public static void Begin(Json json, Action cbk)
        {
            GameObject go = GameObject.Instantiate(Resources.Load("Shell/Notify") as GameObject);
            go.name = "Notify";
            GameObject pgo = GameObject.Find("/Global/Canvas/Updater");
            go.transform.SetParent(pgo.transform, false);

            // The prefab is expected to carry this component.
            Notify notify = go.GetComponent<Notify>();
            notify.Init(json, cbk);
        }

        void Init(Json json, Action cbk)
        {
            _cbk = cbk;

            string title = json.GetStr("title", string.Empty);
            string cs = json.GetStr("content_sim", string.Empty);
            string ci = json.GetStr("content_info", string.Empty);
            // Turns escaped "\n" sequences and CRLF or CR breaks into LF. CRLF is replaced before
            // CR so that it becomes one break rather than two.
            ci = ci.Replace("\\n", "\n");
            ci = ci.Replace("\r\n", "\n");
            ci = ci.Replace("\r", "\n");
            string ok = json.GetStr("ok", string.Empty);

            GameObject goNotify = this.gameObject;

            Transform txm = goNotify.transform.FindChild("Title");
            Text txt = txm.GetComponent<Text>();
            txt.text = title;

            RectTransform scv = goNotify.transform.FindChild("ScrollView") as RectTransform;
            float th = scv.rect.height;

            RectTransform ctx = scv.FindChild("Viewport").FindChild("Content") as RectTransform;
            Transform txm2 = ctx.FindChild("Text");
            Text txt2 = txm2.GetComponent<Text>();
            txt2.text = ci;

            // The content is always at least the scroll view's height. With a 300 view, a
            // preferred text height of 500 gives 540, while 200 gives 300.
            float ph = txt2.preferredHeight+40;
            if (ph <= th)
            {
                ctx.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, th);
            }
            else
            {
                ctx.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ph);
            }

            Transform sim = goNotify.transform.FindChild("Simple");
            // A missing or empty content_sim hides the Simple panel.
            if (cs == string.Empty)
            {
                sim.gameObject.SetActive(false);
            }
            else
            {
                Transform txm3 = sim.FindChild("Text");
                Text txt3 = txm3.GetComponent<Text>();
                txt3.text = cs;
            }
            Click buttonClick = new Click(goNotify.transform.FindChild("Button").gameObject);
            buttonClick.text = ok;
            buttonClick.SetClickHandler(
                delegate()
                {
                    GameObject.Destroy(goNotify);
                    _cbk();
                }
            );
        }
    }
}
