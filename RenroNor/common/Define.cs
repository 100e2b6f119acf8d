/*
 * Holds Japanese and English dialog titles, error and log message strings shown to users, and an
 * enum of operation outcome codes, all as compile-time constants shared across the program.
 */
namespace RenroNor.common
{
    public static class Define
    {
        // タイトル
        public const string INFORMATION_TITLE = "Information";
        public const string CONFIRM_TITLE = "確認";
        public const string WARNING_TITLE = "警告";
        public const string ERROR_TITLE = "エラー";
        public const string SUCCESS_TITLE = "成功";

        // 共通エラー
        public const string ERROR_LISTSELECT_NONE = "端末が選択されていません。";
        public const string ERROR_LISTSELECT_MULTIPLE = "複数の端末設定値を一度に取得することはできません。";
        public const string ERROR_NETWROK = "異なるネットワークに属する端末が選択されています。";
        public const string ERROR_WHITLIST_SELECT = "ホワイトリストを設定したい親器1台を選択してください。";
        public const string ERROR_TRMWHITLIST_SELECT = "ホワイトリストを設定したい子器が参入する親器1台を選択してください。";

        //パスワード
        public const string TITLE_PASSWORD_CHECK = "パスワード確認中";
        public const string MESSAGE_PASSWORD_CHECK = "パスワードの設定情報を確認しています...";
        public const string ERROR_NO_PASSWORD_ENTERED = "パスワードを入力してください。";
        public const string ERROR_CONFIRMATION_PASSWORD_NOT_MATCH = "パスワードと確認用パスワードが一致しません。";
        /// <summary>
        /// States the rule shown to the user: 10 to 31 half-width letters, digits or symbols.
        /// </summary>
        public const string ERROR_PASSWORD_FORMAT = "パスワードは半角英数字記号で10～31文字で入力してください。";

        // ログメッセージ
        public const string ERROR_LOG_FAILED_SET_WHITELIST = "ホワイトリスト設定の変更に失敗しました。";
        public const string ERROR_LOG_FAILED_SET_PASSWORD = "パスワード設定の変更に失敗しました。";
        public const string ERROR_LOG_FAILED_SET_PARAM = "パラメータ設定の変更に失敗しました。";
        public const string ERROR_LOG_FAILED_REBOOT = "再起動に失敗しました。";
        public const string ERROR_LOG_FAILED_INIT = "初期化に失敗しました。";
        /// <summary>
        /// Values 0 to 3 are successes and 4 to 7 the matching failures in the same order
        /// (whitelist, reboot, password, param). Initialization is paired at 8 and 9, and UnProcess
        /// is -1, outside both ranges.
        /// </summary>
        public enum ErrorClass
        {
            SuccessWhiteList = 0,
            SuccessReboot = 1,
            SuccessPassword = 2,
            SuccessParam = 3,
            FailedWhiteList = 4,
            FailedReboot = 5,
            FailedPassword = 6,
            FailedParam = 7,
            SuccessInitialization = 8,
            FailedInitialization = 9,
            UnProcess = -1
        }
    }

}
