namespace Zalrotro.Presentation.Runtime;

using System;
using System.Collections.Generic;

/// <summary>키 설정 화면의 모델. UI 가 없이 캡처 · 중복 검사/스왑 · 예약키/Escape 처리를 검증하기 위해 분리한다.</summary>
public sealed class KeybindingScreenModel
{
    /// <summary>
    /// Shared store of bindings per class; this screen only reads it and asks it to rebind, swap or
    /// reset for the current ClassId.
    /// </summary>
    readonly KeybindingModel _bindings;
    readonly Func<string, IReadOnlyList<string>> _kitSkillsOf;
    readonly List<string> _actions = new List<string>();
    /// <summary>현재 직업이 가진 키 화면 탭. 없으면 속성 카드에서 합성해 쓴다.</summary>
    ClassKeyScreenLayout _layout = new ClassKeyScreenLayout();
    readonly Func<string, ClassKeyScreenLayout> _layoutOf;

    /// <summary>현재 선택된 직업.</summary>
    public string ClassId { get; private set; }
    /// <summary>탭 목록.</summary>
    public IReadOnlyList<KeyTabLayout> Tabs => _layout.Tabs;
    /// <summary>현재 보고 있는 탭의 번호(0부터). 선택된 직업의 탭 수를 넘지 않도록 잡힌다.</summary>
    public int TabIndex { get; private set; }
    /// <summary>현재 보고 있는 키 화면 탭.</summary>
    public KeyTabLayout Tab => _layout.Tabs[Math.Min(TabIndex, _layout.Tabs.Count - 1)];
    /// <summary>공용 액션(이 탭).</summary>
    public IReadOnlyList<string> SharedActions => Tab.Shared;
    /// <summary>아이템 전용 액션(이 탭).</summary>
    public IReadOnlyList<string> ItemActions => Tab.ItemOnly;
    /// <summary>일반 액션(탭 무관 — 어느 탭 행 목록에든 붙는다).</summary>
    public IReadOnlyList<string> GeneralActions => SkillKeyLayout.GeneralActions;
    /// <summary>캡처 대기 중인 액션 이름. null 이면 캡처 모드가 아니다.</summary>
    public string CapturingAction { get; private set; }
    /// <summary>최근 동작의 안내 메시지.</summary>
    public KeyScreenMessage Message { get; private set; }

    /// <summary>스왑 확인 대기 중인 액션 이름. null 이면 대기 중인 스왑이 없다.</summary>
    public string PendingAction { get; private set; }
    /// <summary>스왑 대기 중 상대편으로 밀려나는 액션 이름.</summary>
    public string PendingOtherAction { get; private set; }
    /// <summary>스왑 대기 중 누른 키(화면 표기용).</summary>
    public string PendingKey { get; private set; }
    /// <summary>스왑으로 영향을 받는 화면(탭) 이름. 확인창이 이 목록을 보여 준다.</summary>
    public IReadOnlyList<string> PendingScope { get; private set; } = Array.Empty<string>();
    /// <summary>스왑 확인 대기 여부.</summary>
    public bool HasPendingSwap => PendingAction != null;
    /// <summary>키 설정이 바뀌면 뷰가 다시 그리도록 알리는 이벤트.</summary>
    public event Action BindingsChanged;

    /// <summary>예약키로 거부된 키 모습. Escape 면 "Escape" 다.</summary>
    public string RefusedKey { get; private set; }

    /// <param name="kitSkillsOf">직업 id 를 받아 그 직업의 스킬 액션 id 목록을 돌려주는 함수.
    /// 스킬은 직업 문구가 아니라 시뮬레이션 킷에서 얻는다(SkillCard.id). 기본값은 빈 목록.</param>
    /// <param name="classId">처음에 보여 줄 직업.</param>
    public KeybindingScreenModel(KeybindingModel bindings, Func<string, IReadOnlyList<string>> kitSkillsOf, string classId,
        Func<string, ClassKeyScreenLayout> layoutOf = null)
    {
        // Set before SelectClass runs below, since SelectClass reads it to fetch the layout.
        _layoutOf = layoutOf;
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        // A null skill source becomes one that returns an empty list, so the fallback layout still
        // builds with only the general actions.
        _kitSkillsOf = kitSkillsOf ?? (_ => Array.Empty<string>());
        SelectClass(classId);
    }

    /// <summary>키를 바꿀 수 있는 액션 목록. 공용 → 아이템 → 일반 순서.</summary>
    public IReadOnlyList<string> Actions => _actions;

    /// <summary>표시할 직업을 고른다. 캡처 · 메시지는 초기 상태로 돌아간다.</summary>
    public void SelectClass(string classId)
    {
        ClassId = classId;
        // A null class or a missing layout source skips the lookup and goes straight to the
        // fallback below.
        _layout = classId != null && _layoutOf != null ? _layoutOf(classId) : null;
        // A layout with no tabs is treated like a missing one; Tab indexes Tabs[Count - 1], which
        // would fail on an empty list.
        if (_layout == null || _layout.Tabs.Count == 0)
        {
            // 폴백: 킷 스킬 기반 합성. 탭 하나로 공용 + 일반 세트.
            var skills = classId != null ? _kitSkillsOf(classId) : null;
            var tab = new KeyTabLayout();
            if (skills != null) tab.Shared.AddRange(skills);
            // The single synthesized set holds the skills plus the general actions, so a duplicate
            // between a skill and a general action is caught.
            var set = new List<string>(tab.Shared);
            set.AddRange(SkillKeyLayout.GeneralActions);
            _layout = new ClassKeyScreenLayout();
            _layout.Tabs.Add(tab);
            _layout.Sets.Add(set);
        }
        // Starting on tab 0 also clears capture, pending swap and message from the previous class.
        SelectTab(0);
    }

    /// <summary>키 화면 탭을 고른다(캡처/메시지 초기화, 액션 목록은 그 탭 + 일반).</summary>
    public void SelectTab(int index)
    {
        // Clamped into range, so an index of -1 or past the end lands on the first or last tab.
        TabIndex = Math.Max(0, Math.Min(index, _layout.Tabs.Count - 1));
        CapturingAction = null;
        ClearPending();
        Message = KeyScreenMessage.None;
        _actions.Clear();
        // Order fixes the row order: shared, then item-only, then general.
        _actions.AddRange(Tab.Shared);
        _actions.AddRange(Tab.ItemOnly);
        _actions.AddRange(SkillKeyLayout.GeneralActions);      // 일반 액션은 어느 탭 행 목록에든 붙는다
    }

    /// <summary>화면에 보일 키 이름.</summary>
    public string KeyOf(string actionId) => _bindings.Effective(ClassId, actionId);

    /// <summary>사용자 지정 여부.</summary>
    public bool IsOverridden(string actionId) => _bindings.IsOverridden(ClassId, actionId);

    /// <summary>캡처 모드로 들어간다(해당 액션이 있을 때).</summary>
    public void BeginCapture(string actionId)
    {
        // Only actions on the current tab or general actions can be captured; other ids are
        // ignored.
        if (!_actions.Contains(actionId)) return;
        // Entering capture drops any swap still waiting for confirmation.
        ClearPending();
        CapturingAction = actionId;
        Message = KeyScreenMessage.None;
    }

    /// <summary>캡처를 취소한다. 예약키 거부를 알려야 할 때는 reservedEsc.</summary>
    public void CancelCapture(bool reservedEsc = false)
    {
        // Without an active capture, neither the message nor RefusedKey changes.
        if (CapturingAction == null) return;
        CapturingAction = null;
        if (reservedEsc)
        {
            Message = KeyScreenMessage.Reserved;
            RefusedKey = "Escape";
        }
    }

    /// <summary>캡처 중 키를 눌렀을 때의 처리.</summary>
    public void OnKeyPressed(string keyName)
    {
        if (CapturingAction == null) return;
        // 현재 레이아웃의 세트 단위로 중복 검사한다 — 같은 세트 안에 겹치는 키는 중복으로 본다.
        var result = _bindings.TryRebind(ClassId, CapturingAction, keyName, _layout.Sets);
        switch (result.Outcome)
        {
            case RebindOutcome.Applied:
                CapturingAction = null;
                Message = KeyScreenMessage.Applied;
                BindingsChanged?.Invoke();
                break;
            case RebindOutcome.Unchanged:
                CapturingAction = null;
                Message = KeyScreenMessage.None;
                break;
            case RebindOutcome.NeedsSwapConfirm:
                // Pending fields are filled from CapturingAction before it is cleared a few lines
                // below, otherwise PendingAction would be null and HasPendingSwap false.
                PendingAction = CapturingAction;
                PendingOtherAction = result.ConflictingActionId;
                PendingKey = keyName;
                PendingScope = _bindings.SwapScope(ClassId, PendingAction, PendingOtherAction, _layout.Sets);
                CapturingAction = null;
                Message = KeyScreenMessage.Duplicate;
                break;
            case RebindOutcome.ReservedKey:
                // 캡처를 끝내지 않는다 — 손보던 키를 품은 채 다른 키를 누를 수 있게 둔다.
                RefusedKey = keyName;
                Message = KeyScreenMessage.Reserved;
                break;
            // Any other outcome is reported as an unknown key and, like the reserved case, keeps
            // capture open.
            default:
                RefusedKey = keyName;
                Message = KeyScreenMessage.UnknownKey;
                break;
        }
    }

    /// <summary>중복 확인창의 "스왑한다".</summary>
    public void ConfirmSwap()
    {
        if (!HasPendingSwap) return;
        // Uses the current layout's sets; switching class or tab clears the pending swap first, so
        // the sets match those used to detect it.
        _bindings.Swap(ClassId, PendingAction, PendingOtherAction, _layout.Sets);
        ClearPending();
        Message = KeyScreenMessage.Swapped;
        BindingsChanged?.Invoke();
    }

    /// <summary>중복 확인창의 "취소한다".</summary>
    public void CancelSwap()
    {
        ClearPending();
        Message = KeyScreenMessage.None;
    }

    /// <summary>지금 직업의 설정을 기본값으로 되돌린다.</summary>
    public void ResetClass()
    {
        // Capture and pending swap are dropped so neither refers to a binding that has just been
        // reset.
        CapturingAction = null;
        ClearPending();
        _bindings.ResetClass(ClassId);
        Message = KeyScreenMessage.ResetDone;
        BindingsChanged?.Invoke();
    }

    void ClearPending()
    {
        PendingAction = null;
        PendingOtherAction = null;
        PendingKey = null;
        PendingScope = Array.Empty<string>();
    }
}
