/*
 * Holds the parsed answer to an account-service request as one flat reply type with a field for
 * each kind of result, plus the account and warning records nested in it. Ok is true exactly when
 * Failure is None, and Fail builds a bare failure that carries only the failure and an optional
 * HTTP status.
 */
using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class AccountInfo
    {
        public string PublicId = "";
        public string Nickname = "";
        public bool BetaTester;
    }

    public sealed class AccountWarning
    {
        public long Id;
        public string Text = "";
    }

    public sealed class AccountReply
    {
        public string SessionToken = "";
        public AccountFailure Failure;
        public int HttpStatus;

        public AccountInfo Account;
        public string SignupTicket = "";
        public bool NeedsTos;
        public bool FreeRename;
        public string[] Providers;
        public AccountWarning[] Warnings;
        public BlockedPlayer[] Blocks;
        public PlayerProfile Profile;
        public string CheckoutUrl = "";
        public ShopData Shop;
        public PullView Pull;
        public ShopWallet Wallet;
        public InventoryData Inventory;
        public long RenameCards;
        public string[] Equipped;
        public string OrderId = "";
        public string Ref = "";
        /// <summary>
        /// Starts empty rather than null, unlike the other arrays here.
        /// </summary>
        public string[] ConflictItems = Array.Empty<string>();
        public OrderStatusView Order;
        public HistoryPage History;
        public bool DeletionCancelled;
        public string Nickname = "";
        public string FormUrl = "";
        public string BanReason = "";
        public int TosVersion;
        public byte[] GameToken;
        public long GameTokenExpiresAt;
        public long BanUntil;
        public int RetryAfterSeconds;
        public string SettingsKeybindings = "";
        public string SettingsBuilds = "";
        public string SettingsClassSex = "";
        public int SettingsVersion;

        public bool Ok { get { return Failure == AccountFailure.None; } }

        public static AccountReply Fail(AccountFailure failure, int status = 0)
        {
            // Every other field keeps its initializer: strings are empty, ConflictItems is empty,
            // and the remaining arrays and objects are null; the status is 0 when the caller gives
            // none.
            return new AccountReply { Failure = failure, HttpStatus = status };
        }
    }
}
