/*
 * Represents one digital input or output channel, with Kind ("DI" or "DO") setting both the code
 * prefix and the state wording. The on, pending and stale flags each rerun UpdateText, which
 * recomputes StateText. Name edits go through DraftName and reach Name only in CommitNameEdit. DO
 * momentary settings are edited in MomentaryMode and MomentarySeconds and kept only when
 * ConfirmMomentaryMode copies them into the confirmed fields, which BeginDoSettingsEdit restores.
 */
using System;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models;

/// <summary>DI 与 DO 共用同一结构化通道模型。</summary>
public sealed class ChannelViewModel : ObservableObject
{
    private string _name;
    private string _draftName;
    private string _stateText;
    private bool _isOn;
    private bool _isPending;
    private bool _isStale;
    private bool _isModeOpen;
    private bool _isBatchSelected;
    private string _modeDisplayText = "模式";
    private OptionItem<ushort> _momentaryMode;
    private double _momentarySeconds = 1;
    private OptionItem<ushort> _confirmedMomentaryMode;
    private double _confirmedMomentarySeconds = 1;

    public ChannelViewModel(int index, string kind, string name)
    {
        Index = index;
        Kind = kind;
        Name = name;
        // The draft starts from the already normalized name, not the raw argument.
        DraftName = Name;
        // StateText is computed once here, because the flag setters call UpdateText only when a
        // value changes.
        UpdateText();
    }

    public int Index { get; private set; }

    public int Number => Index + 1;

    public string Kind { get; private set; }

    public string Code => Kind + Number.ToString("00");

    /// <summary>通道名称。空白时界面回退显示默认编号。</summary>
    public string Name
    {
        get { return _name; }
        set
        {
            // A blank name, or one equal to the code ignoring case, is stored as empty so that
            // DisplayTitle shows the code.
            var normalized = string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), Code, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.Trim();
            if (SetProperty(ref _name, normalized))
            {
                OnPropertyChanged("DisplayTitle");
            }
        }
    }

    /// <summary>界面主标题，名称为空时使用 DI01/DO15 等编号。</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Name) ? Code : Name;

    /// <summary>弹层编辑草稿，确认后才写回正式名称。</summary>
    public string DraftName
    {
        get { return _draftName; }
        set { SetProperty(ref _draftName, value); }
    }

    public bool IsOn
    {
        get { return _isOn; }
        set
        {
            if (SetProperty(ref _isOn, value))
            {
                UpdateText();
            }
        }
    }

    public bool IsPending
    {
        get { return _isPending; }
        set
        {
            if (SetProperty(ref _isPending, value))
            {
                UpdateText();
            }
        }
    }

    public bool IsStale
    {
        get { return _isStale; }
        set
        {
            if (SetProperty(ref _isStale, value))
            {
                UpdateText();
            }
        }
    }

    public string StateText
    {
        get { return _stateText; }
        private set { SetProperty(ref _stateText, value); }
    }

    public bool IsModeOpen
    {
        get { return _isModeOpen; }
        set { SetProperty(ref _isModeOpen, value); }
    }

    public bool IsBatchSelected
    {
        get { return _isBatchSelected; }
        set { SetProperty(ref _isBatchSelected, value); }
    }

    public string ModeDisplayText
    {
        get { return _modeDisplayText; }
        private set { SetProperty(ref _modeDisplayText, value); }
    }

    public bool IsDense { get; set; }

    /// <summary>
    /// Only DO channels with index below 32, that is DO01–DO32, support momentary mode.
    /// </summary>
    public bool SupportsMomentary => Kind == "DO" && Index < 32;
    public OptionItem<ushort> MomentaryMode
    {
        get { return _momentaryMode; }
        set
        {
            if (SetProperty(ref _momentaryMode, value))
            {
                OnPropertyChanged("UsesMomentary");
            }
        }
    }

    public double MomentarySeconds
    {
        get { return _momentarySeconds; }
        set { SetProperty(ref _momentarySeconds, value); }
    }

    /// <summary>
    /// A mode whose value is 0 counts as not momentary, just like a null mode.
    /// </summary>
    public bool UsesMomentary => SupportsMomentary && MomentaryMode != null && MomentaryMode.Value != 0;
    public ushort ConfirmedMomentaryModeValue => _confirmedMomentaryMode == null ? (ushort)0 : _confirmedMomentaryMode.Value;
    public double ConfirmedMomentarySeconds => _confirmedMomentarySeconds;

    public void BeginNameEdit()
    {
        DraftName = Name;
    }

    public void BeginDoSettingsEdit()
    {
        BeginNameEdit();
        // Unconfirmed edits are discarded by reloading the last confirmed mode and seconds.
        MomentaryMode = _confirmedMomentaryMode;
        MomentarySeconds = _confirmedMomentarySeconds;
    }

    public void CommitNameEdit()
    {
        Name = DraftName;
        // The draft is re-synced with the normalized name, so a draft that was blank or equal to
        // the code reads back as empty.
        DraftName = Name;
    }

    public void UpdateText()
    {
        // Stale takes priority over executing, which takes priority over on or off. DI channels
        // use conducting or open-circuit texts, while DO channels use on or off.
        StateText = IsStale ? LocalizationService.Text("Stale") : IsPending ? LocalizationService.Text("Executing") : IsOn ? LocalizationService.Text(Kind == "DI" ? "Conducting" : "On") : LocalizationService.Text(Kind == "DI" ? "OpenCircuit" : "Off");
    }

    public void ConfirmMomentaryMode()
    {
        _confirmedMomentaryMode = MomentaryMode;
        _confirmedMomentarySeconds = MomentarySeconds;
        // The label falls back to the default text when no mode is confirmed.
        ModeDisplayText = MomentaryMode == null ? "模式" : MomentaryMode.Text;
    }
}
