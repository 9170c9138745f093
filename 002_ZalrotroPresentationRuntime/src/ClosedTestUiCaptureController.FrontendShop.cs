/*
 * Captures screenshots of menu, shop and in-match UI states for a closed-test build. Each
 * coroutine sets up one state, waits in real time and yields a shot; most live-match runs then
 * quit the application. RunFrontendShop drives every shop state from fixtures on a single
 * ShopFlow: each Preview call replaces the flow's data, and the next ShopView.Bind redraws the
 * board from it before the shot. A ShopController shares that same flow and view to open confirms,
 * the rates sheet and wardrobe prompts. The live runs read the shared simulationRunner and hud,
 * wait for the roster and the round phase, then walk, hover or kill so that each frame has
 * something to show.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        // Every view of the shop track against the fixtures: the top bar on
        // the title page, the lobby and the room, the room's loadout row, the
        // board and its tabs, the summon flow and its result, the checkout
        // steps, the class wardrobe and the items list, one frame per state.
        private IEnumerator RunFrontendShop(FrontendController fe)
        {
            // Every screen built below (lobby, room, shop) is added to this one menu root, so each
            // earlier screen is hidden before the next one is shown.
            var root = ClosedTestUiRoot.Instance.MenuRoot;

            // These three bar states are reused on the title, the lobby and the room. Signed-in
            // shows gems and the new marker. Pending shows the same gems with a pending pull in
            // place of the marker. Signed-out sets only Visible.
            var signedIn = new ShopTopBarState
            {
                Visible = true, GemsText = "1,250", ShowNew = true
            };
            var pending = new ShopTopBarState
            {
                Visible = true, GemsText = "1,250",
                ShowNew = false, Pending = ShopPendingKind.Pull
            };
            var signedOut = new ShopTopBarState { Visible = true };

            // The title page's own bar.
            fe.Title.ShopBar.Bind(signedIn);
            // WaitForSecondsRealtime ignores Time.timeScale, so the pauses between state changes
            // and shots hold even when game time is scaled or stopped.
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("topbar_title_new");
            fe.Title.ShopBar.Bind(pending);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("topbar_title_pending");
            fe.Title.ShopBar.Bind(signedOut);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("topbar_title_signed_out");
            // A default-constructed state replaces the fixture values on the title bar before the
            // title is hidden, so the signed-out bar does not linger.
            fe.Title.ShopBar.Bind(new ShopTopBarState());

            // The lobby and the room wear the same track.
            fe.Title.Root.style.display = DisplayStyle.None;
            // The lobby is created only after the title is hidden, and is itself hidden before the
            // room is added. This leaves one screen in view per frame.
            var lobby = new LobbyView();
            root.Add(lobby.Root);
            lobby.ShopBar.Bind(signedIn);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("topbar_lobby");
            lobby.Root.style.display = DisplayStyle.None;
            var room = new RoomScreenView();
            root.Add(room.Root);
            room.ShopBar.Bind(pending);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("topbar_room");

            // The room's loadout row: once with the connected set, once with
            // an equipped set that differs from it.
            var rshop = ShopFixture.ParsedShop();
            // The first RoomRow call passes this set both as the connected and the equipped set.
            // The second call keeps it as connected but equips only ph_skin_01, which gives the
            // differing row. RoomRow returns the row and an out value, and both go into
            // SetLoadoutRow with the same true flag.
            var conn = new[] { "ph_skin_01", "ph_skin_06" };
            // The room was last bound to the pending state for the top-bar shot, so it is switched
            // back to signed-in before the loadout frames.
            room.ShopBar.Bind(signedIn);
            room.SetLoadoutRow(ShopWardrobe.RoomRow(
                                   rshop, conn, conn, "warlock", out var cosIn),
                               cosIn, true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("room_loadout");
            room.SetLoadoutRow(ShopWardrobe.RoomRow(
                                   rshop, conn, new[] { "ph_skin_01" },
                                   "warlock", out var cosOut),
                               cosOut, true);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("room_loadout_differs");
            room.Root.style.display = DisplayStyle.None;

            // One client, one view and one flow serve every shop shot below. The view is opened
            // once and then only rebound.
            var client = new AccountClient(
                new AccountClientConfig(),
                new AccountApi("https://account.example.invalid", null, null),
                new MemoryVault(), () => new byte[16], null, null);
            var view = new ShopView();
            root.Add(view.Root);
            view.Open();
            // The flow's delegate always returns zero, and the remaining constructor arguments are
            // null.
            var flow = new ShopFlow(client, () => 0d, null, null, null);

            // This first Bind comes before any Preview, so the frame shows the flow as constructed
            // and is named loading.
            view.Bind(flow, ShopEntry.Summon);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return FrontendShot("shop_loading");
            // No shop and no inventory, plus the localized service-down text. The last three
            // positional arguments are canRetry false, no pending checkout and failedFixed true,
            // in the order the named calls below use.
            flow.Preview(null, null, ShopTab.Shop, null, null,
                         Loc.T("account.error.serviceDown"), false, null, true);
            view.Bind(flow, ShopEntry.Summon);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_load_failed");

            // The loaded board, its tabs, and a failed inventory.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_summon");
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_gems_tab");
            // A null inventory with failedFixed true gives the failed-inventory frame, shown here
            // on the Items entry.
            flow.Preview(ShopFixture.ParsedShop(), null, ShopTab.Shop, null, null,
                         "", canRetry: false, pendingCheckout: null,
                         failedFixed: true);
            view.Bind(flow, ShopEntry.Items);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_inventory_failed");
            // The shop fixture is built with its third argument false and parsed as a 200
            // response. Only its Shop part is previewed, for the frame named for the missing beta
            // ribbon.
            flow.Preview(AccountApi.ParseShop(
                                 200, ShopFixture.Shop(null, 1, false)).Shop,
                         ShopFixture.ParsedInventory(), ShopTab.Shop, null, null,
                         "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_no_beta_ribbon");
            // The standard fixture is restored before the hand-built confirm and the toast, which
            // do not read the flow.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            // The rows are label/value pairs shown under the title. The numbers are consistent
            // with each other: 1,250 gems minus a cost of 300 leaves 950.
            var dailySpec = new ShopConfirmSpec
            {
                Title = "Summon x10?",
                Subtitle = "Standard Summon · 10 random skins at the published rates",
                ConfirmText = "Summon x10",
                Note = "Duplicates become shards. Skins are cosmetic and can't be "
                       + "traded or refunded as gems."
            };
            dailySpec.Rows.Add(("Cost", "300 gems"));
            dailySpec.Rows.Add(("Your gems", "1,250"));
            dailySpec.Rows.Add(("After", "950"));
            view.Confirm.Show(dailySpec);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_confirm");
            view.Confirm.Hide();
            // The toast and the confirm are each hidden right after their shot, so neither shows
            // up in the next frame.
            view.Toast.Show("+330 gems", 0);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("shop_toast");
            view.Toast.Hide();

            // The controller's flows: the summon board, its confirm, the
            // short-of-gems block and the rates sheet.
            var ctl = new ShopController(client, view, () => 0);
            ctl.ReducedMotion = () => false;
            ctl.SetFlowForCapture(flow);
            view.Bind(flow, ShopEntry.Summon);
            ctl.OpenForCapture();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("summon_board");
            // A ten-summon request against the default fixture opens the confirm through
            // view.Confirm. That is why the confirm is hidden after the shot.
            ctl.AskSummon(10);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("summon_confirm");
            view.Confirm.Hide();
            // Me's first argument follows the gem balance across these calls: 1,580 in the
            // checkout step below is the 1,250 of the default bar plus the 330 of the pack. Here
            // 180 is set, and the same AskSummon(10) then gives the short-of-gems frame.
            flow.Preview(AccountApi.ParseShop(
                                 200, ShopFixture.Shop(
                                     ShopFixture.Me(180, 340, 17, false), 1, true)).Shop,
                         ShopFixture.ParsedInventory(), ShopTab.Shop, null, null,
                         "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            ctl.AskSummon(10);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("summon_short_gems");
            view.Confirm.Hide();
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            // The rates sheet is closed with view.Confirm.Hide, the same as the summon confirms
            // before it.
            ctl.ShowRates();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("summon_rates");
            view.Confirm.Hide();

            // The result of a ten-card pull: mid-flip, then all revealed.
            var draws = new[]
            {
                (2, "ph_skin_02", "common", true, 10, false),
                (6, "ph_skin_06", "rare", false, 0, false),
                (3, "ph_skin_03", "common", false, 0, false),
                (1, "ph_skin_01", "common", true, 10, false),
                (4, "ph_skin_04", "common", false, 0, false),
                (8, "ph_skin_08", "legendary", false, 0, true),
                (5, "ph_skin_05", "rare", true, 25, false),
                (2, "ph_skin_02", "common", true, 10, false),
                (7, "ph_skin_07", "epic", false, 0, false),
                (1, "ph_skin_01", "common", true, 10, false)
            };
            // Draw numbers come from position, not from the tuples: Select's index i gives N = i +
            // 1, so the ten draws are numbered 1 through 10 in list order.
            var pull = new PullView
            {
                PullId = "p", BannerId = "standard", BannerVersion = 1,
                Count = 10, Cost = 300,
                Draws = draws.Select((d, i) => new DrawView
                {
                    N = i + 1, ItemId = d.Item2, Rarity = d.Item3,
                    Duplicate = d.Item4, Shards = d.Item5, Pity = d.Item6
                }).ToList()
            };
            // Show starts the result. Four Ticks with arguments 100 to 103 advance it to a
            // mid-flip frame, and Skip then reveals every card for the second shot.
            view.Result.Show(pull, flow.Shop, false, 0);
            for (var i = 0; i < 4; i++)
            {
                view.Result.Tick(100 + i);
            }
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("result_mid_flip");
            view.Result.Skip();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("result_all");
            view.Result.Hide();

            // A pending pull, then a balance in debt that blocks summoning.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null,
                         new PendingPull
                             { PullId = "p", BannerId = "standard", BannerVersion = 1,
                               Count = 1, Cost = 30 },
                         "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("summon_retry");
            // A balance of -40 with a debt of 40 is the state that blocks summoning.
            flow.Preview(AccountApi.ParseShop(
                                 200, ShopFixture.Shop(
                                     ShopFixture.Me(-40, 340, 17, true, debt: 40), 1, true)).Shop,
                         ShopFixture.ParsedInventory(), ShopTab.Shop, null, null,
                         "", canRetry: false);
            view.Bind(flow, ShopEntry.Summon);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("summon_blocked");

            // The Gems board and the checkout steps.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("gems_board");
            // The same in-debt setup with -120 and a debt of 120 is shown on the Gems entry.
            flow.Preview(AccountApi.ParseShop(
                                 200, ShopFixture.Shop(
                                     ShopFixture.Me(-120, 340, 17, true, debt: 120), 1, true)).Shop,
                         ShopFixture.ParsedInventory(), ShopTab.Shop, null, null,
                         "", canRetry: false);
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("gems_debt");
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);
            view.Bind(flow, ShopEntry.Gems);
            // Asking to buy the gems_330 pack opens the first checkout step as a confirm, which is
            // hidden before the next step.
            ctl.AskBuyPack("gems_330");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("checkout_step1_confirm");
            view.Confirm.Hide();
            // The checkout steps are previewed as one pending order each. Open gives the waiting
            // step, Expired gives the expired frame and Quarantined gives the under-review frame.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false,
                         pendingCheckout: new[] { MakeTestOrder(OrderState.Open, false) });
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("checkout_step2_waiting");
            // The confirmation toast is shown before the flow switches to a balance of 1,580,
            // which is 1,250 plus the 330 just bought. Both then appear in the confirmed frame.
            view.Toast.Show("+330 gems · order EJ-7F3K2Q confirmed", 0);
            flow.Preview(AccountApi.ParseShop(
                                 200, ShopFixture.Shop(
                                     ShopFixture.Me(1580, 340, 17, false), 1, true)).Shop,
                         ShopFixture.ParsedInventory(), ShopTab.Shop, null, null,
                         "", canRetry: false);
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("checkout_step3_confirmed");
            view.Toast.Hide();
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false,
                         pendingCheckout: new[] { MakeTestOrder(OrderState.Expired, false) });
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("checkout_expired");
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false,
                         pendingCheckout: new[] { MakeTestOrder(OrderState.Quarantined, false) });
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("checkout_under_review");
            // The shop fixture is built with a fourth argument of "null", and pending checkout is
            // an empty array rather than null. This pair gives the gems-unavailable frame.
            flow.Preview(AccountApi.ParseShop(
                                 200, ShopFixture.Shop(null, 1, true, "null")).Shop,
                         ShopFixture.ParsedInventory(), ShopTab.Shop, null, null,
                         "", canRetry: false,
                         pendingCheckout: System.Array.Empty<PendingOrder>());
            view.Bind(flow, ShopEntry.Gems);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("gems_unavailable");
            // The default fixture is restored so the wardrobe frames start from a normal shop and
            // inventory.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);

            // The class wardrobe: the board, a GET confirm, an EQUIP confirm,
            // the saved toast and the save failure with its retry.
            ctl.WardrobeClass = "warlock";
            view.Bind(flow, ShopEntry.Wardrobe);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("wardrobe_board");
            // A warlock weapon tile opens the GET confirm, and an arcanist body tile below opens
            // the EQUIP confirm. Each is hidden after its shot.
            ctl.PressTile("warlock", "weapon", "ph_skin_06");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("wardrobe_get_confirm");
            view.Confirm.Hide();
            ctl.WardrobeClass = "arcanist";
            view.Bind(flow, ShopEntry.Wardrobe);
            ctl.PressTile("arcanist", "body", "ph_skin_02");
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("wardrobe_equip_confirm");
            view.Confirm.Hide();
            view.Toast.Show(Loc.T("shop.wardrobe.savedConnected"), 0);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("wardrobe_saved");
            view.Toast.Hide();
            // The chained assignment sets both flags true for the save-failed frame. They are
            // cleared right after, so no later Bind shows the failure.
            view.WardrobeSaveFailed = view.WardrobeRetryable = true;
            view.Bind(flow, ShopEntry.Wardrobe);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("wardrobe_save_failed");
            view.WardrobeSaveFailed = view.WardrobeRetryable = false;

            // A failed inventory on the wardrobe.
            flow.Preview(ShopFixture.ParsedShop(), null, ShopTab.Shop, null, null,
                         "", canRetry: false, pendingCheckout: null,
                         failedFixed: true);
            view.Bind(flow, ShopEntry.Wardrobe);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("wardrobe_inventory_failed");

            // The Items list with two pages of history, the buy confirm, a
            // failed history load and an empty one. The history is filled by
            // PreviewHistory after the preview call.
            var all = ShopFixture.ParsedHistory()
                .Concat(AccountApi.ParseHistory(200, ShopFixture.HistoryPage2())
                            .History.Entries).ToList();
            // A pending pull with id p-9 is set along with the fixture so the Items board shows
            // it. PreviewHistory must come after Preview to fill the history.
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null,
                         new PendingPull
                             { PullId = "p-9", BannerId = "standard", BannerVersion = 1,
                               Count = 1, Cost = 30 },
                         "", canRetry: false);
            // PreviewHistory takes the entries, a string that is non-empty here and empty in the
            // next calls, and a flag that is true only for the failed frame.
            flow.PreviewHistory(all, "eyJhdCI6MX0", false);
            view.Bind(flow, ShopEntry.Items);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("items_board");
            flow.Preview(ShopFixture.ParsedShop(), ShopFixture.ParsedInventory(),
                         ShopTab.Shop, null, null, "", canRetry: false);
            flow.PreviewHistory(all, "", false);
            view.Bind(flow, ShopEntry.Items);
            // Asking to buy a rename opens the buy confirm over the Items list.
            ctl.AskBuyRename();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("items_buy_confirm");
            view.Confirm.Hide();
            // A null list with the flag true gives the failed load. An empty array with the flag
            // false, two shots later, gives the empty history, which is a separate state.
            flow.PreviewHistory(null, "", true);
            view.Bind(flow, ShopEntry.Items);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("items_history_failed");
            flow.PreviewHistory(new HistoryEntry[0], "", false);
            view.Bind(flow, ShopEntry.Items);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return FrontendShot("items_history_empty");
        }

        // The name under the pointer beside its figure: up to two enemies,
        // each walked up to and hovered just above its feet.
        private IEnumerator RunHoverNames()
        {
            // In a networked match, the walk waits for at least two roster entries and for round
            // 1, each with a 120-second limit. Offline, it skips straight to the pause.
            yield return WaitReady();
            if (simulationRunner.IsNetworked)
            {
                yield return WaitUntil(
                    () => hud.CurrentView.Known
                          && simulationRunner.Roster.Count >= 2, 120f, "the roster");
                yield return WaitUntil(
                    () => hud.CurrentView.Phase == Simulation.Match.MatchPhase.Round,
                    120f, "round 1");
                // The target mirrors the own cell through the arena centre: on a width of 20, X =
                // 3 maps to 20 - 1 - 3 = 16. Crossing the arena this way brings an enemy into
                // view.
                var me = OwnCell();
                // A walk straight across the arena, so an enemy comes into view.
                simulationRunner.SubmitMoveTo(
                    new Simulation.Grid.Cell(
                        simulationRunner.Arena.Width - 1 - me.X,
                        simulationRunner.Arena.Height - 1 - me.Y));
                // The walk ends once any entity other than the local one exists, or the 40-second
                // limit passes.
                yield return WaitUntil(
                    () => simulationRunner.AllEntities.Any(
                        x => x.Id != simulationRunner.LocalEntityId),
                    40f, "an enemy in view");
            }
            yield return new WaitForSecondsRealtime(1.5f);
            // The hover controller is looked up on the click controller's GameObject. If either
            // one is missing, the run logs a warning and quits without a shot.
            var click = FindFirstObjectByType<ClickInputController>();
            var hover = click != null
                ? click.GetComponent<UnitHoverController>() : null;
            if (click == null || hover == null)
            {
                Debug.LogWarning(
                    "ClosedTestUiCaptureController: hover-names needs the "
                    + "click and hover controllers.");
                Application.Quit();
                yield break;
            }

            // shot counts the captured enemies. Once it reaches 2, the loop keeps iterating but
            // skips every remaining entity.
            var shot = 0;
            Debug.Log(
                $"ClosedTestUiCaptureController: hover "
                + $"entities={string.Join(",", simulationRunner.AllEntities.Select(x => x.Kind + "#" + x.Id))} "
                + $"me={simulationRunner.LocalEntityId} "
                + $"roster={simulationRunner.Roster.Count} phase={hud.CurrentView.Phase}");
            // ToList takes a copy, so the loop walks a fixed set of entities while the match moves
            // on during each yield.
            foreach (var enemy in simulationRunner.AllEntities.ToList())
            {
                if (enemy.Id == simulationRunner.LocalEntityId || shot >= 2)
                {
                    continue;
                }
                // Walk to three cells beside the enemy on its row.
                simulationRunner.SubmitMoveTo(
                    new Simulation.Grid.Cell(enemy.CurrentCell.X - 3, enemy.CurrentCell.Y));
                yield return new WaitForSecondsRealtime(3.5f);
                // The snapshot is read after the 3.5-second walk, so the pointer is placed from
                // the enemy's position at that moment.
                simulationRunner.TryGetEntitySnapshot(enemy.Id, out var at);
                // The pointer goes 1.2 units above the figure's foot.
                var screen = (Vector2)click.targetCamera.WorldToScreenPoint(
                    click.FootWorld(at) + Vector3.up * 1.2f);
                hover.CursorOverride = screen;
                yield return new WaitForSecondsRealtime(0.4f);
                // The log records the label text under the pointer, or "-" when the hover
                // controller shows no label.
                Debug.Log(
                    $"ClosedTestUiCaptureController: hover[{enemy.Kind}] "
                    + $"label='{(hover.NameLabel.HasValue ? hover.NameLabel.Value.Text : "-")}'");
                yield return Shot($"hover_{enemy.Kind}");
                shot++;
            }
            // The override is cleared so the pointer goes back to real input before the
            // application quits.
            hover.CursorOverride = null;
            Application.Quit();
        }

        // The prep panel: the default held item, a second held item when the
        // class has one, then four injected teammates on the strip; the
        // skills scroll's layout goes to the log.
        private IEnumerator RunOnlinePrepClass()
        {
            // The prep controller is looked up before waiting, and the wait below then polls it
            // until its panel is shown with a draft.
            var prep = FindFirstObjectByType<PrepUiController>();

            yield return WaitReady();
            yield return WaitUntil(
                () => hud.CurrentView.Known && simulationRunner.Roster.Count >= 2,
                120f, "the roster and the first phase");
            yield return WaitUntil(() => prep.IsPanelShown && prep.Draft != null,
                                   60f, "the prep panel");
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("panel_default_held");

            // The class comes from the id the network assigned. second is the first held item that
            // is not the class default, or null when the class has only the default, in which case
            // that shot is skipped.
            var cls = simulationRunner.Classes[
                simulationRunner.Network.AssignedClassId];
            var second = cls.HeldItems
                .Where(h => h.Id != cls.DefaultHeldItemId)
                .Select(h => h.Id).FirstOrDefault();
            if (second != null)
            {
                prep.ChooseHeldItem(second);
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Shot("panel_second_held");
            }

            // The teammates are injected only after the held-item shots, so those frames show the
            // strip as the match filled it.
            InjectFourMates(prep);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("panel_four_mates_injected");

            // The log records the skills scroll's layout rectangles, its scroller's high value and
            // its line count, alongside its parent's layout.
            var strip = prep.View.SkillsScroll;
            Debug.Log(
                $"ClosedTestUiCaptureController: skillscroll grid={strip.layout} "
                + $"viewport={strip.contentViewport.layout} "
                + $"content={strip.contentContainer.layout} "
                + $"vbar={strip.verticalScroller.layout} "
                + $"vhigh={strip.verticalScroller.highValue} "
                + $"lines={strip.contentContainer.childCount} "
                + $"wrap={strip.parent.layout}");

            Application.Quit();
        }

        // Four fixture teammates bound straight into the panel's strip.
        private void InjectFourMates(PrepUiController prep)
        {
            // All four teammates share one build value.
            var defaults = new Simulation.PlayerBuild(1, 1, 12, 18, 9);
            // The fixture teammates use ids 2 to 5, and their argument sets differ: the first has
            // a held item, the second has zeros and false flags, and the last passes 70 where the
            // others pass -1.
            var strip = new List<PrepTeammate>
            {
                new PrepTeammate(2, "Brann", "Arcanist", "arcanistStaffShield",
                                 70, 60, true, defaults, true, true, -1),
                new PrepTeammate(3, "Hjalmar", "Cantor", null, 0, 0, false,
                                 defaults, false, true, -1),
                new PrepTeammate(4, "Gudrun", "Templar", null, 40, 30, true,
                                 defaults, false, true, -1),
                new PrepTeammate(5, "Sigvald", "Ascetic", null, 85, 85, true,
                                 defaults, false, false, 70)
            };
            // The strip gets three lookups. For an id x the first two use the keys class.x.abbr
            // and class.x, and the third returns the id unchanged.
            prep.View.BindStrip(strip,
                id => Loc.TDyn("class." + id + ".abbr"),
                id => Loc.TDyn("class." + id),
                id => id);
        }

        // A PartyPlay match walked to its end: the live score chip with the
        // scoreboard forced open, then kills until the match ends and the
        // final board.
        private IEnumerator RunOnlineTeamBoard()
        {
            yield return WaitReady();
            var me = simulationRunner.LocalEntityId;
            var pvp = FindFirstObjectByType<PvpModesHudController>();

            // The null-conditional on Network keeps the wait polling instead of throwing before a
            // network object exists. It ends only on a PartyPlay score or the 120-second limit.
            yield return WaitUntil(
                () => simulationRunner.Network?.Score != null
                      && simulationRunner.Network.Score.Mode ==
                         Simulation.Match.MatchMode.PartyPlay,
                120f, "a PartyPlay MatchScore");
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 4,
                                   30f, "the roster");
            yield return WaitUntil(
                () => hud.CurrentView.Phase == Simulation.Match.MatchPhase.Round,
                120f, "the round");
            yield return new WaitForSecondsRealtime(1.5f);

            // The player in slot 4 is killed before the live board is forced open, so the board
            // has a kill to show.
            yield return KillPlayer(EntityIdOfPlayer(4), me, OwnKills);

            // The scoreboard is forced open only for the live shot and released before the
            // remaining kills.
            pvp.ForceScoreboard = true;
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("team_board_live");
            pvp.ForceScoreboard = false;

            // Slots 5 and 6 are killed in turn, stopping early if the match has already ended. The
            // wait that follows allows up to 60 seconds for the end.
            foreach (var slot in new[] { 5, 6 })
            {
                if (simulationRunner.Network.MatchEnd != null)
                {
                    break;
                }
                yield return KillPlayer(EntityIdOfPlayer(slot), me, OwnKills);
            }
            yield return WaitUntil(() => simulationRunner.Network.MatchEnd != null,
                                   60f, "the match end");
            yield return new WaitForSecondsRealtime(1f);
            // The log records whether the final board is visible, whether it is final, and how
            // many rows it has, just before the last shot.
            Debug.Log(
                $"ClosedTestUiCaptureController: team-board end "
                + $"board={pvp.BoardState.Visible} "
                + $"final={pvp.BoardState.Final} "
                + $"rows={pvp.BoardState.Rows.Count}");
            yield return Shot("team_board_final");
            Application.Quit();
        }

        // The offline training panel: open, switched to Templar with free SP,
        // then collapsed.
        private IEnumerator RunOfflineTrainingPanel()
        {
            yield return WaitReady();
            var panel = FindFirstObjectByType<TrainingPanelController>();
            // The loop polls once per frame until the panel has a model. If no panel was found, it
            // ends at once.
            while (panel != null && panel.Model == null)
            {
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("panel_open");

            // Free SP is turned on first and the class is switched to Templar after it, then the
            // run waits 1.5 seconds before logging both.
            panel.Model.SetFreeSp(true);
            panel.Model.Switch("Templar");
            yield return new WaitForSecondsRealtime(1.5f);
            // The log records the runner's offline class id and the model's free-SP flag as they
            // stand after the switch.
            Debug.Log(
                $"ClosedTestUiCaptureController: training "
                + $"class={simulationRunner.OfflineClassId} "
                + $"freeSp={panel.Model.FreeSp}");
            yield return Shot("panel_templar_freesp");

            // The collapse is the last step, and this run ends without quitting.
            panel.Model.SetCollapsed(true);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("panel_collapsed");
        }

        // The offline ESC menu over a live round; its two button labels go
        // to the log.
        private IEnumerator RunOfflineTrainingEsc()
        {
            yield return WaitReady();
            var esc = FindFirstObjectByType<EscMenuController>();
            yield return new WaitForSecondsRealtime(1f);

            // After the menu opens and a half-second pause, the two labels are queried by name
            // from the view's UI Toolkit tree, and their text goes to the log before the shot.
            esc.OpenMenu();
            yield return new WaitForSecondsRealtime(0.5f);
            var label = esc.View.Root.Q<Label>("esc-resume-label");
            var leave = esc.View.Root.Q<Label>("esc-leave-label");
            Debug.Log(
                $"ClosedTestUiCaptureController: training esc "
                + $"resume='{label.text}' leave='{leave.text}'");
            yield return Shot("esc_menu");
        }
    }
}
