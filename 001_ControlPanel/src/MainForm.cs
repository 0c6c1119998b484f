using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;

namespace DecipheringMaster.ControlPanel;

/// <summary>编辑 settings.json，并向游戏的控制端口发送控制命令。</summary>
public sealed class MainForm : Form
{
    private readonly SettingsData _settings = SettingsStore.Load();
    private readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly TextBox _user = new() { Width = 100 };
    private readonly TextBox _giftName = new() { Width = 100 };
    private readonly NumericUpDown _count = new() { Minimum = 1, Maximum = 9999, Value = 1, Width = 70 };
    private readonly TextBox _text = new() { Width = 100 };
    private readonly Label _status = new() { AutoSize = true };

    // 与 SettingsStore 相同的编码器：中文原样写出；命令须在一行内，不缩进。
    private static readonly JsonSerializerOptions LineOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public MainForm()
    {
        Text = "解密大师 控制面板";
        Width = 560;
        Height = 760;

        var saveButton = new Button { Text = "保存设置", AutoSize = true };
        saveButton.Click += OnSave;
        var sendButton = new Button { Text = "发送", AutoSize = true };
        sendButton.Click += OnSend;
        _type.Items.AddRange(new object[] { "chat", "gift", "like", "force", "leaderboard_clear" });
        _type.SelectedIndex = 0;

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 130, Padding = new Padding(6) };
        bottom.Controls.Add(saveButton);
        bottom.SetFlowBreak(saveButton, true);
        AddField(bottom, "类型", _type);
        AddField(bottom, "用户", _user);
        AddField(bottom, "礼物", _giftName);
        bottom.SetFlowBreak(_giftName, true);
        AddField(bottom, "数量", _count);
        AddField(bottom, "内容/密码", _text);
        bottom.Controls.Add(sendButton);
        bottom.SetFlowBreak(sendButton, true);
        bottom.Controls.Add(_status);

        Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = _settings });
        Controls.Add(bottom);
        _status.Text = "设置文件: " + SettingsStore.FilePath;
    }

    private static void AddField(FlowLayoutPanel panel, string caption, Control field)
    {
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
        panel.Controls.Add(field);
    }

    private void OnSave(object sender, EventArgs e)
    {
        SettingsStore.Save(_settings);
        _status.Text = "已保存: " + SettingsStore.FilePath;
    }

    private void OnSend(object sender, EventArgs e)
    {
        var type = (string)_type.SelectedItem;
        var text = _text.Text.Trim();
        if (type == "gift" && _giftName.Text.Trim().Length == 0)
        {
            _status.Text = "gift 需要填写礼物名称。";
            return;
        }

        if (type == "chat" && text.Length == 0)
        {
            _status.Text = "chat 需要填写内容。";
            return;
        }

        var line = JsonSerializer.Serialize(new
        {
            Type = type,
            User = _user.Text.Trim(),
            Name = _giftName.Text.Trim(),
            Count = (int)_count.Value,
            Password = text,
            Content = text,
        }, LineOptions);
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, _settings.ControlPort);
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
            _status.Text = "已发送: " + line;
        }
        catch (SocketException ex)
        {
            _status.Text = "发送失败（游戏未运行？端口 " + _settings.ControlPort + "）: " + ex.Message;
        }
    }
}
