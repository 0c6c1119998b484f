/*
 * Draws a one-line status label in the top-left corner for the bound TCP listener: connected with
 * its port, the last error, waiting on its port, or not listening. Bind moves the event
 * subscriptions from any previous source and seeds the connected flag from the new one.
 * OnConnectionChanged refreshes the text, and OnGUI tints it green when connected and amber
 * otherwise.
 */
using DecipheringMaster.Messaging;
using UnityEngine;

namespace DecipheringMaster.View
{
    [DisallowMultipleComponent]
    public sealed class DanmakuConnectionStatusView : MonoBehaviour
    {
        private TcpLiveMessageSource _source;
        private string _statusText = "弹幕: 等待连接…";
        private bool _connected;
        private GUIStyle _style;

        public void Bind(TcpLiveMessageSource source)
        {
            // Handlers are detached from the old source first, so rebinding does not leave it
            // calling into this view.
            if (_source != null)
            {
                _source.ClientConnectionChanged -= OnConnectionChanged;
                _source.UnparsedLineReceived -= OnUnparsedLine;
            }

            _source = source;

            if (_source != null)
            {
                // Seeds the flag from the source's current state, so the label is correct before
                // the first change event arrives.
                _connected = _source.IsClientConnected;
                UpdateStatusText();
                _source.ClientConnectionChanged += OnConnectionChanged;
                _source.UnparsedLineReceived += OnUnparsedLine;
            }
        }

        private void OnConnectionChanged(bool connected)
        {
            _connected = connected;
            UpdateStatusText();
        }

        /// <summary>
        /// Precedence: connected, then the last error, then the listening state. The text is
        /// recomputed only on Bind or a connection change, so an error that appears later shows at
        /// the next change.
        /// </summary>
        private void UpdateStatusText()
        {
            if (_source == null)
            {
                _statusText = "弹幕: 未初始化";
                return;
            }

            if (_connected)
            {
                _statusText = $"弹幕: 已连接 :{_source.Port}";
                return;
            }

            if (!string.IsNullOrEmpty(_source.LastError))
            {
                _statusText = $"弹幕: {_source.LastError}";
                return;
            }

            _statusText = _source.IsListening
                ? $"弹幕: 等待连入 :{_source.Port}"
                : "弹幕: 未监听";
        }

        private void OnUnparsedLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            Debug.LogWarning($"[Deciphering] 未识别弹幕行: {line}");
        }

        private void OnGUI()
        {
            if (_source == null)
            {
                return;
            }

            EnsureStyle();

            var prevColor = GUI.color;
            GUI.color = _connected
                ? new Color(0.55f, 1f, 0.72f, 0.92f)
                : new Color(1f, 0.82f, 0.35f, 0.92f);

            // The label is 52% of the screen width, capped at 260 px, and sits at a fixed 8 px
            // inset.
            var width = Mathf.Min(Screen.width * 0.52f, 260f);
            GUI.Label(new Rect(8f, 8f, width, 22f), _statusText, _style);
            GUI.color = prevColor;
        }

        private void EnsureStyle()
        {
            if (_style != null)
            {
                return;
            }

            // The font size is fixed when the style is first built, e.g. a screen 1080 px high
            // gives (int)19.44 = 19. Later resolution changes do not resize it.
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold,
                fontSize = Mathf.Max(11, (int)(Screen.height * 0.018f))
            };
            _style.normal.textColor = Color.white;
        }

        private void OnDestroy()
        {
            // Detaches from the bound source, so it no longer calls into a destroyed component.
            if (_source != null)
            {
                _source.ClientConnectionChanged -= OnConnectionChanged;
                _source.UnparsedLineReceived -= OnUnparsedLine;
            }
        }
    }
}
