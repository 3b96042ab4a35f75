using UnityEngine;
using UnityEngine.InputSystem;

namespace Input
{
    /// <summary>
    /// ゲームのアクションの種類
    /// </summary>
    public enum GameActions
    {
        /// <summary>
        /// メインアクション
        /// </summary>
        MainAction = 0,

        /// <summary>
        /// サブアクション
        /// </summary>
        SubAction = 1,

        /// <summary>
        /// 上移動アクション
        /// </summary>
        UpMoveAction = 2,

        /// <summary>
        /// 下移動アクション
        /// </summary>
        DownMoveAction = 3,

        /// <summary>
        /// 左移動アクション
        /// </summary>
        LeftMoveAction = 4,

        /// <summary>
        /// 右移動アクション
        /// </summary>
        RightMoveAction = 5,

        /// <summary>
        /// ポーズアクション
        /// </summary>
        PauseAction = 6,

        /// <summary>
        /// スリープアクション
        /// </summary>
        SleepAction = 7,

        /// <summary>
        /// 前を選択
        /// </summary>
        SelectBackAction = 8,

        /// <summary>
        /// 次を選択
        /// </summary>
        SelectNextAction = 9,

        /// <summary>
        /// 時計回りに回転
        /// </summary>
        RotateClockwiseAction = 10,

        /// <summary>
        /// 反時計回りに回転
        /// </summary>
        AntiRotateClockwiseAction = 11,

        /// <summary>
        /// キャンセル
        /// </summary>
        CancelAction = 12,

        /// <summary>
        /// キャンセルのサブアクション
        /// </summary>
        CancelSubAction = 13,

        /// <summary>
        /// 確定
        /// </summary>
        ConfirmAction = 14,

        /// <summary>
        /// 契約を開く
        /// </summary>
        OpenPactAction = 15,

        /// <summary>
        /// 地図を開く
        /// </summary>
        OpenMapAction = 16,

        /// <summary>
        /// 数字キーの１
        /// </summary>
        DigitOneAction = 17,

        /// <summary>
        /// 数字キーの２
        /// </summary>
        DigitTwoAction = 18,

        /// <summary>
        /// 数字キーの３
        /// </summary>
        DigitThreeAction = 19,

        /// <summary>
        /// 数字キーの４
        /// </summary>
        DigitFourAction = 20,

        /// <summary>
        /// 数字キーの５
        /// </summary>
        DigitFiveAction = 21,

        /// <summary>
        /// 数字キーの６
        /// </summary>
        DigitSixAction = 22,

        /// <summary>
        /// 数字キーの７
        /// </summary>
        DigitSevenAction = 23,

        /// <summary>
        /// 数字キーの８
        /// </summary>
        DigitEightAction = 24,

        /// <summary>
        /// 数字キーの９
        /// </summary>
        DigitNineAction = 25,

        /// <summary>
        /// 数字キーの０
        /// </summary>
        DigitZeroAction = 26,

        /// <summary>
        /// 拡張1
        /// </summary>
        DigitEx1Action = 27,

        /// <summary>
        /// 配置されたオブジェクトをコピー
        /// </summary>
        CopyAction = 28,

        /// <summary>
        /// コピーしたオブジェクトを貼り付け
        /// </summary>
        PasteAction = 29,

        /// <summary>
        /// 視点を回転
        /// </summary>
        RollAction = 30,

        /// <summary>
        /// スナップ抑制
        /// </summary>
        SuppressSnapAction = 31,

        /// <summary>
        /// コンベアドラッグ抑制
        /// </summary>
        SuppressConveyorDragAction = 32,

        /// <summary>
        /// スクリーンモード切り替え
        /// </summary>
        SwitchScreenModeAction = 33,

        /// <summary>
        /// コンベアの流れを表示
        /// </summary>
        ShowConveyorFlowAction = 34,

        /// <summary>
        /// ステータスを開く
        /// </summary>
        OpenStatsAction = 35,

        /// <summary>
        /// 直線配置
        /// </summary>
        StraightPlacementAction = 36,

        /// <summary>
        /// 貼り付けの上書き切替
        /// </summary>
        SwitchOverwriteAction = 37,

        /// <summary>
        /// 直近のトランスポーターExitから配線を開始する
        /// </summary>
        ConnectToLastTransporterExitAction = 38,

        /// <summary>
        /// モード切替
        /// </summary>
        SwitchModeAction = 39,

        /// <summary>
        /// モモコを配置する
        /// </summary>
        DropMomokoAction = 40,

        /// <summary>
        /// 図鑑を開く
        /// </summary>
        EncyclopediaAction = 41,
        
        //--- UI専用
        /// <summary>
        /// 地図UIタブを開く
        /// </summary>
        ToggleMapTabAction = 42,
        
        /// <summary>
        /// 資産UIタブを開く
        /// </summary>
        ToggleAssetsTabAction = 43,

        /// <summary>
        /// 予約UIタブの表示を切り替える
        /// </summary>
        ToggleReservedTabAction = 44,

        /// <summary>
        /// ヒントUIの表示を切り替える
        /// </summary>
        ToggleHintsTabAction = 45,

        /// <summary>
        /// 打ち合わせを進行
        /// </summary>
        MeetingAdvanceAction = 46,

        /// <summary>
        /// 打ち合わせをスキップ
        /// </summary>
        MeetingSkipAction = 47,

        /// <summary>
        /// ログ表示（履歴を開く）
        /// </summary>
        MeetingBacklogAction = 48,

        /// <summary>
        /// 契約履歴を開く
        /// </summary>
        OpenPactHistoryAction = 49,
    }
}
