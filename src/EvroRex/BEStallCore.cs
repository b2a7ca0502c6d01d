/*
 * Core state and server logic of a market stall block entity: listings, cash and market tax, a
 * reserve of bought goods, a hired keeper, slowed spoilage and batched sale notices. The stock
 * inventory holds the shelf slots first and the bought-goods reserve after them. Many properties
 * read live config and market zones on the server but synced copies on the client, so the same
 * property can differ by side. Earn credits sales, takes tax for the charter signer and gives the
 * keeper experience. Initialize wires inventory events and, on the server only, schedules delayed
 * setup and a spoilage tick.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace EvroRex
{
	public partial class BEStall : BlockEntity
	{
		/// <summary>
		/// Network packet ids, one per stall action, forming the contiguous range 7301 to 7329.
		/// </summary>
		public const int PktConfig = 7301;

		public const int PktWithdraw = 7302;

		public const int PktBuy = 7303;

		public const int PktTake = 7304;

		public const int PktPutMouse = 7305;

		public const int PktAutoFill = 7306;

		public const int PktOrders = 7307;

		public const int PktTakeOrder = 7308;

		public const int PktDeposit = 7309;

		public const int PktSell = 7310;

		public const int PktExchange = 7311;

		public const int PktCharterOut = 7312;

		public const int PktTaxTake = 7313;

		public const int PktCharterPut = 7314;

		public const int PktKeeperHire = 7315;

		public const int PktKeeperFire = 7316;

		public const int PktKeeperDress = 7317;

		public const int PktKeeperPrepay = 7318;

		public const int PktSlot = 7319;

		public const int PktTransfer = 7320;

		public const int PktPartner = 7321;

		public const int PktDiscount = 7322;

		public const int PktCrown = 7323;

		public const int PktPack = 7324;

		public const int PktResize = 7325;

		public const int PktBoughtTake = 7326;

		public const int PktPour = 7327;

		public const int PktCrownStock = 7328;

		public const int PktQuote = 7329;

		public const int MaxOrders = 16;

		public const int MaxPrice = 10000000;

		public const int LogSize = 12;

		public const int LogLeaf = 12;

		public const int JournalSize = 200;

		public const string JournalKey = "stalljournal";

		public const string SalesKey = "stallsales";

		public const int SalesMax = 1000;

		/// <summary>
		/// Indices 0 to StockSlots-1 are shelf slots and the next BoughtSlots indices are the
		/// bought-goods reserve; the constructor sets the size.
		/// </summary>
		private readonly InventoryGeneric stock;
		public InventoryGeneric Stock => this.stock;

		/// <summary>
		/// The constructor calls this, and C# runs an override before the derived constructor body,
		/// so an override must not depend on instance fields. It also sets BoughtStart.
		/// </summary>
		protected virtual int StockSlots => 18;

		public virtual int StockShown => this.StockSlots;

		/// <summary>
		/// Listed stacks; SlowSpoilGoods swaps an entry when its perish update replaces the stack.
		/// </summary>
		public ItemStack[] Goods = new ItemStack[0];

		public int[] Price = new int[0];

		public int[] Lot = new int[0];

		public int[] Limit = new int[0];

		public int[] LimitDays = new int[0];

		public Dictionary<string, Dictionary<string, StallTake>> Takes = new Dictionary<string, Dictionary<string, StallTake>>();

		public List<StallDiscount> Discounts = new List<StallDiscount>();

		public float[] RefUnit = new float[0];

		public bool[] RefSimilar = new bool[0];

		/// <summary>
		/// Client copy of the overprice factor, read by OverFactor; the server reads config
		/// instead.
		/// </summary>
		private float overFactorSynced = 2.500f;

		public string OwnerUid = "";

		public string OwnerName = "";

		public List<StallPartner> Partners = new List<StallPartner>();

		public string ShopName = "";

		internal int QuoteKey = -2147483648;

		internal long QuoteTick;

		public const int BoughtSlots = 50;

		public int BoughtStart => this.StockSlots;

		/// <summary>
		/// Counts non-empty reserve slots, clamped to the inventory size so a smaller inventory is
		/// never indexed past its end.
		/// </summary>
		public int BoughtUsed
		{
			get
			{
				int n = 0;
				for (int i = this.BoughtStart; i < Math.Min(this.stock.Count, this.BoughtStart + 50); i++) if (!this.stock[i].Empty) n++;
				return n;
			}
		}

		/// <summary>
		/// Units of like that still fit: an empty slot counts a full stack, a matching slot its
		/// unused room. Example with max 64: two empty slots plus one holding 50 gives 64+64+14 =
		/// 142. A null collectible gives 0.
		/// </summary>
		public int BoughtRoom(ItemStack like)
		{
			if (like?.Collectible == null) return 0;
			int mx = Math.Max(1, like.Collectible.MaxStackSize);
			int room = 0;
			for (int i = this.BoughtStart; i < Math.Min(this.stock.Count, this.BoughtStart + 50); i++)
			{
				ItemSlot s = this.stock[i];
				if (s.Empty) room += mx;
				else if (Same(this.Api?.World, s.Itemstack, like)) room += Math.Max(0, mx - s.StackSize);
			}
			return room;
		}

		/// <summary>
		/// Takes st in place and returns the remainder, or null when all of it fit. Pass 0 tops up
		/// matching slots and pass 1 fills empty ones. Example: 100 units, max 64, one slot with
		/// 40: pass 0 adds 24, then pass 1 puts 64 and 12 into two empty slots, returning null.
		/// </summary>
		private ItemStack PutBought(ItemStack st)
		{
			if (st == null) return null;
			int end = Math.Min(this.stock.Count, this.BoughtStart + 50);
			for (int pass = 0; pass < 2 && st.StackSize > 0; pass++) for (int i = this.BoughtStart; i < end && st.StackSize > 0; i++)
			{
				ItemSlot s = this.stock[i];
				if (pass == 0 ? !Same(this.Api.World, s.Itemstack, st) : !s.Empty) continue;
				int mx = st.Collectible.MaxStackSize;
				if (s.Empty)
				{
					// Each slot gets its own clone so it never shares the caller's stack object.
					ItemStack c = st.Clone();
					c.StackSize = Math.Min(mx, st.StackSize);
					s.Itemstack = c;
					st.StackSize -= c.StackSize;
				}
				else
				{
					int room = Math.Min(Math.Max(0, mx - s.StackSize), st.StackSize);
					if (room <= 0) continue;
					s.Itemstack.StackSize += room;
					st.StackSize -= room;
				}
				s.MarkDirty();
			}
			return st.StackSize > 0 ? st : null;
		}

		public const int MaxLimit = 100000;

		public const int MaxLimitDays = 365;

		public const int MaxDiscounts = 8;

		public const int MaxDiscountsAll = 64;

		public const int MaxDiscountPct = 50;

		public const int MaxPartners = 8;

		public const int ShopNameMax = 24;

		public const int CrownStock = 99999;

		public long Cash;

		public bool Crown;

		/// <summary>
		/// Crown stalls hold nothing back; otherwise StallMoney reserves cash for open buy orders
		/// at BuyBp, and CashFree is what stays usable after that reserve.
		/// </summary>
		public long OrdersReserve() => this.Crown ? 0 : StallMoney.OrdersReserve(this.Orders, this.BuyBp);

		public long CashFree => StallMoney.Free(this.Cash, this.OrdersReserve());

		public List<BuyOrder> Orders = new List<BuyOrder>();

		public List<TaxShare> Taxes = new List<TaxShare>();

		private string marketOwnerSynced = "";

		private string marketUidSynced = "";

		public ItemStack Charter = null;

		public string Decor = "";

		public List<StallSale> Log = new List<StallSale>();

		public string KeeperNote = "";

		/// <summary>
		/// The server reads the live config; the client reads the synced copies, which default to
		/// 10 and 7.
		/// </summary>
		public int KeeperWage => this.Api?.Side == EnumAppSide.Server ? TorgConfig.Current.KeeperWagePerDay : this.KeeperWageSynced;

		public int KeeperWageSynced = 10;

		public int KeeperHireSynced = 7;

		public int KeeperHireDays => this.Api?.Side == EnumAppSide.Server ? TorgConfig.Current.KeeperHireDays : this.KeeperHireSynced;

		public StallKeeper Keeper;

		private long keeperEntityId;

		private long keeperWatch;

		public const int PrepayDays = 7;

		public const int MaxPrepaidDays = 60;

		private GuiDialogStallOwner ownerDlg;

		private GuiDialogStallBuy buyDlg;

		private DummyInventory goodsInv;

		private bool stockSyncQueued;

		private readonly Dictionary<string, string> nameCodes = new Dictionary<string, string>();

		private readonly List<int> orderLots = new List<int>();

		private readonly Dictionary<string, (StallSale, IServerPlayer)> notifyQueue = new Dictionary<string, (StallSale, IServerPlayer)>();

		private readonly Dictionary<int, ItemStack> lastFood = new Dictionary<int, ItemStack>();

		/// <summary>
		/// The inventory id needs Pos, which is not set yet here, so Initialize assigns it through
		/// LateInitialize. Shelf slots filter inserts with StockAllows.
		/// </summary>
		public BEStall()
		{
			this.stock = new InventoryGeneric(this.StockSlots + 50, null, null, (int i, InventoryGeneric inv) =>
			{
				if (i < this.StockSlots) return new ItemSlotStallStock(inv, this.StockAllows);
				return new ItemSlotStallBought(inv);
			});
		}

		public float OverFactor => this.Api?.Side == EnumAppSide.Server ? TorgConfig.Current.OverpriceFactor : this.overFactorSynced;

		public event Action Synced;

		/// <summary>
		/// The client relies on the synced flag; the server asks MarketZone about the position.
		/// </summary>
		public bool InMarket
		{
			get
			{
				if (this.Api?.Side == EnumAppSide.Client) return this.inMarketSynced;
				return MarketZone.Find(this.Pos) != null;
			}
		}

		private bool inMarketSynced;

		private bool ownerPresentSynced;

		public string MarketOwner => this.Api?.Side == EnumAppSide.Client ? this.marketOwnerSynced : MarketZone.Find(this.Pos)?.Name ?? "";

		public CharterInfo CharterOf => this.Api?.Side == EnumAppSide.Server ? CharterBookServer.Live(this.Charter) : CharterInfo.Of(this.Charter);

		public bool Chartered => this.CharterOf?.Valid == true;

		public long TaxTotal
		{
			get
			{
				long sum = 0;
				foreach (TaxShare t in this.Taxes) sum += t.Sum;
				return sum;
			}
		}

		/// <summary>
		/// Sums every share with that uid; AddTax keeps one share per signer.
		/// </summary>
		public long TaxFor(string uid)
		{
			long sum = 0;
			foreach (TaxShare t in this.Taxes) if (t.Uid == uid) sum += t.Sum;
			return sum;
		}

		/// <summary>
		/// Percent with half-up rounding: sum 250 at 3% gives (750+50)/100 = 8. A zero or negative
		/// input gives 0.
		/// </summary>
		public static long TaxOf(long sum, int pct)
		{
			if (pct > 0 && sum > 0) return (sum * pct + 50) / 100;
			return 0;
		}

		/// <summary>
		/// Credits the charter signer's share, creating it on first tax and refreshing the stored
		/// name each time. An unsigned charter or a non-positive tax is ignored.
		/// </summary>
		private void AddTax(CharterInfo c, long t)
		{
			if (c == null || !c.Signed || t <= 0) return;
			TaxShare share = this.Taxes.Find(x => x.Uid == c.SignerUid);
			if (share == null) this.Taxes.Add(share = new TaxShare { Uid = c.SignerUid });
			share.Name = c.SignerName;
			share.Sum += t;
		}

		public static long TaxBp(long sum, int bp) => StallMoney.TaxBp(sum, bp);

		/// <summary>
		/// Tax is due only when a charter is needed (not Crown, inside a market, market not the
		/// owner's) and the charter fits that market.
		/// </summary>
		public bool TaxApplies
		{
			get
			{
				return this.CharterNeeded && this.CharterFits;
			}
		}

		/// <summary>
		/// With no owner this is always false; otherwise the zone uid must equal the owner uid.
		/// </summary>
		public bool OwnMarket
		{
			get
			{
				if(string.IsNullOrEmpty(this.OwnerUid)) return false;
				if(this.Api?.Side == EnumAppSide.Client) return this.inMarketSynced && this.marketUidSynced == this.OwnerUid;
				MarketCrossRec z = MarketZone.Find(this.Pos);
				return z != null && !string.IsNullOrEmpty(z.Uid) && z.Uid == this.OwnerUid;
			}
		}

		public bool CharterNeeded => !this.Crown && this.InMarket && !this.OwnMarket;

		/// <summary>
		/// Needs a valid charter. Outside any zone, or in a zone without a uid, any valid charter
		/// fits; otherwise the signer must own the zone.
		/// </summary>
		public bool CharterFits
		{
			get
			{
				if(!this.Chartered) return false;
				if(this.Api?.Side == EnumAppSide.Client) return !this.inMarketSynced || string.IsNullOrEmpty(this.marketUidSynced) || this.marketUidSynced == this.CharterOf.SignerUid;
				MarketCrossRec z = MarketZone.Find(this.Pos);
				return z == null || string.IsNullOrEmpty(z.Uid) || z.Uid == this.CharterOf.SignerUid;
			}
		}

		/// <summary>
		/// Converts the charter percent to basis points and subtracts the keeper discount, never
		/// below 0. Example: a 5% charter with a 150 bp discount gives 500-150 = 350.
		/// </summary>
		public int SellBp => this.TaxApplies ? Math.Max(0, this.CharterOf.Sell * 100 - this.KeeperDiscountBp) : 0;

		public int BuyBp => this.TaxApplies ? Math.Max(0, this.CharterOf.Buy * 100 - this.KeeperDiscountBp) : 0;

		public int KeeperDiscountBp => this.Keeper == null ? 0 : StallKeeper.DiscountBp(this.Keeper.Level);

		public long BuyTax(long sum) => TaxBp(sum, this.BuyBp);

		/// <summary>
		/// Returns a keeper note for the sale record. When tax applies, a keeper may haggle with a
		/// level-based chance, which waives the tax on this sale entirely. Cash gains the sum less
		/// tax. Sales to anyone but the owner add the full sum to keeper experience, and a level-up
		/// is told to the owner if online.
		/// </summary>
		private string Earn(long sum, Vintagestory.API.Common.IPlayer buyer)
		{
			string note = "";
			long tax = 0;
			if (this.TaxApplies)
			{
				if (this.Keeper != null && this.Api.World.Rand.NextDouble() < StallKeeper.HaggleChance(this.Keeper.Level)) note = Lang.Get("evrorex:keeper-note-haggle");
				else
				{
					tax = TaxBp(sum, this.SellBp);
					this.AddTax(this.CharterOf, tax);
				}
			}
			this.Cash += sum - tax;
			if (this.Keeper != null && buyer?.PlayerUID != this.OwnerUid)
			{
				int was = this.Keeper.Level;
				this.Keeper.Xp += sum;
				// The plain sold note is used only when the owner is absent and no haggle note was
				// set.
				if (!this.OwnerPresent && note == "") note = Lang.Get("evrorex:keeper-note-sold");
				if (this.Keeper.Level > was && this.Api.World.PlayerByUid(this.OwnerUid) is Vintagestory.API.Server.IServerPlayer hired && hired.ConnectionState == EnumClientState.Playing)
					hired.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(hired.LanguageCode, "evrorex:keeper-levelup", this.Keeper.Name, this.Keeper.Level), EnumChatType.Notification, null);
			}
			return note;
		}

		/// <summary>
		/// On the server the owner counts as present only when online, in the playing state and not
		/// marked away.
		/// </summary>
		public bool OwnerPresent
		{
			get
			{
				if(this.Api?.Side == EnumAppSide.Client) return this.ownerPresentSynced;
				if(this.Api == null) return false;
				return this.Api.World.PlayerByUid(this.OwnerUid) is IServerPlayer o && o.ConnectionState == EnumClientState.Playing && !TorgSystem.IsAway(this.OwnerUid);
			}
		}

		/// <summary>
		/// Settles the keeper on every call. Returns true after sending an error when a charter is
		/// needed but does not fit; the message depends on whether a valid charter exists.
		/// </summary>
		private bool Closed(IServerPlayer sp, bool sale = true)
		{
			this.SettleKeeper();
			if (CharterNeeded && !CharterFits)
			{
				Err(sp, Chartered ? "evrorex:charter-foreign" : "evrorex:charter-closed", MarketOwner);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Units the stall can pay for. A missing or unpriced order gives 0 and Crown gives
		/// CrownStock. Otherwise affordable lots times LotN, capped at int.MaxValue: 40 lots of 5
		/// gives 200.
		/// </summary>
		public int OrderAfford(BuyOrder o)
		{
			if (o == null || o.Price <= 0) return 0;
			if (this.Crown) return CrownStock;

			long sum = StallMoney.AffordLots(this.Cash, o.Price, this.BuyBp);
			return (int)Math.Min(int.MaxValue, sum * o.LotN);
		}

		/// <summary>
		/// One-based day from the calendar's total days; 0 without a calendar, which CrownCatch
		/// treats as not ready.
		/// </summary>
		public int GameDay()
		{
			return this.Api?.World?.Calendar is IGameCalendar cal ? (int)cal.TotalDays + 1 : 0;
		}

		/// <summary>
		/// Server-side for Crown stalls only; migrates and catches up each order, marking dirty
		/// only when one changed.
		/// </summary>
		public void CrownCatch()
		{
			if (!this.Crown || this.Api?.Side != EnumAppSide.Server) return;
			int now = this.GameDay();
			if (now <= 0) return;
			bool ch = false;
			foreach (BuyOrder o in this.Orders)
			{
				if (CrownBuy.Migrate(o)) ch = true;
				if (CrownBuy.CatchUp(o, now)) ch = true;
			}
			if (ch) this.MarkDirty(true);
		}

		public int Places => this.pts.Length;
		private Vec3f[] pts = new Vec3f[0];
		private float[][] prm = new float[0][];
		private float[][] fit = new float[0][];
		protected virtual float StallReach => 0;
		/// <summary>
		/// Player picking range (5 when unknown) plus StallReach plus a 1.5 margin, giving 6.5 by
		/// default.
		/// </summary>
		public double DialogRange(ICoreClientAPI capi) => (capi.World.Player?.WorldData?.PickingRange ?? 5) + this.StallReach + 1.5;

		private float[] decAt = null;
		private MeshData[] meshes;
		private MeshData decorMesh = null;
		private MeshData vanillaMesh;
		private MeshData orderMesh;

		protected bool meshesChanged;
		protected bool forceMeshes;

		private ItemStack[] meshKeySt;
		private int[] meshKeyN;
		private float[] meshKeyL;
		private string meshKeyPlaces;

		private string orderKey, decorKey;

		private const int SnapMax = 512;

		internal bool meshPending;

		protected const float TagRoom = 0.17f;

		protected const float PedTop = 0.0875f;

		private bool badAtlasTold;

		public string DefaultDecor => this.Block?.Attributes?["stallDecorDefault"]?.AsString("none") ?? "none";

		public string DecorShown => string.IsNullOrEmpty(Decor) ? DefaultDecor : Decor;

		public virtual string Kind => this.Block?.Variant?["type"] ?? "tray";

		/// <summary>
		/// Maps the side variant to a Y rotation in degrees; north or a missing variant gives 0.
		/// </summary>
		protected float RotY
		{
			get
			{
				switch (this.Block?.Variant?["side"])
				{
					case "east":
						return 270;
					case "south":
						return 180;
					case "west":
						return 90;
					default:
						return 0;
				}
			}
		}

		public string SignName
		{
			get
			{
				return string.IsNullOrWhiteSpace(this.ShopName) ? this.OwnerName ?? "" : this.ShopName;
			}
		}

		/// <summary>
		/// Drops control characters, collapses whitespace runs to one space, trims, then cuts to
		/// ShopNameMax and trims again. Example: "  My\tShop\n " becomes "My Shop".
		/// </summary>
		public static string CleanShopName(string s)
		{
			if (string.IsNullOrEmpty(s)) return "";
			StringBuilder sb = new StringBuilder();
			foreach (char ch in s) if (!char.IsControl(ch)) sb.Append(ch);
			string t = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
			return t.Length <= ShopNameMax ? t : t.Substring(0, ShopNameMax).TrimEnd();
		}

		/// <summary>
		/// The inventory id comes from the position, so the inventory must be late-initialized here
		/// before use. The spoil tick runs every 60 seconds after a 7-second first delay. Keeper
		/// settling and its figure wait 500 ms.
		/// </summary>
		public override void Initialize(ICoreAPI api)
		{
			base.Initialize(api);
			this.stock.LateInitialize("lhstall-" + this.Pos.X + "/" + this.Pos.Y + "/" + this.Pos.Z, api);
			this.stock.Pos = this.Pos;
			this.stock.SlotModified += this.OnStockModified;
			this.stock.OnAcquireTransitionSpeed += this.ShopTransitionMul;
			this.ReadPlaces();
			// Stored goods must be resolved against the world before their collectibles can be
			// used.
			foreach (var g in this.Goods) g?.ResolveBlockOrItem(api.World);
			if (api is ICoreClientAPI capi) InitMeshesClient(capi);
			if (api.Side != EnumAppSide.Server) return;
			this.RegisterDelayedCallback(_ => this.RefreshStatus(), 300);
			this.RegisterDelayedCallback(_ => this.MoveRecvToShelf(), 400);
			this.RegisterGameTickListener(_ => this.SlowSpoilGoods(), 60000, 7000);
			MarketBoard.Register(this);
			if (this.Keeper != null)
			{
				this.RegisterDelayedCallback(_ => { this.SettleKeeper(); this.EnsureKeeperFigure(); }, 500);
				this.StartKeeperWatch();
			}
		}

		/// <summary>
		/// Walks each order's received stacks backwards so RemoveAt skips nothing. Fully shelved
		/// stacks are removed and partial ones shrink to the remainder. Only a changed count marks
		/// the block dirty.
		/// </summary>
		private void MoveRecvToShelf()
		{
			bool ch = false;
			foreach (BuyOrder o in this.Orders)
			{
				for (int i = o.Recv.Count - 1; i >= 0; i--)
				{
					int was = o.Recv[i].StackSize;
					ItemStack rest = this.PutBought(o.Recv[i].Clone());
					if (rest == null) o.Recv.RemoveAt(i);
					else o.Recv[i].StackSize = rest.StackSize;
					if ((rest?.StackSize ?? 0) != was) ch = true;
				}
			}
			if (ch) this.MarkDirty(true);
		}

		/// <summary>
		/// Perishing runs at the configured rate clamped to [0,1]; every other transition returns
		/// 1.
		/// </summary>
		private float ShopTransitionMul(EnumTransitionType t, ItemStack st, float mul)
		{
			if (t != EnumTransitionType.Perish) return 1f;
			return Math.Clamp(TorgConfig.Current.ShopPerishMul, 0f, 1f);
		}

		/// <summary>
		/// Listed goods sit outside any real inventory, so each is wrapped in a DummySlot of a
		/// lazily made one-slot inventory with the same perish multiplier. When the update swaps
		/// the stack, the entry is replaced. Reserve and shelf slots with transition props update
		/// next. A failing stack is skipped so the rest still update.
		/// </summary>
		public void SlowSpoilGoods()
		{
			if (this.Api?.Side != EnumAppSide.Server || this.Goods == null) return;
			this.CrownCatch();
			if (this.goodsInv == null)
			{
				this.goodsInv = new DummyInventory(this.Api, 1);
				this.goodsInv.OnAcquireTransitionSpeed += this.ShopTransitionMul;
			}
			bool ch = false;
			for (int i = 0; i < this.Goods.Length; i++)
			{
				ItemStack g = this.Goods[i];
				if (g?.Collectible == null) continue;
				try
				{
					DummySlot slot = new DummySlot(g, this.goodsInv);
					g.Collectible.UpdateAndGetTransitionStates(this.Api.World, slot);
					if (slot.Itemstack != g)
					{
						this.Goods[i] = slot.Itemstack;
						ch = true;
					}
				}
				catch (Exception)
				{
				}
			}
			for (int i = 0; i < this.stock.Count; i++)
			{
				ItemSlot s = this.stock[i];
				if (s.Empty || s.Itemstack.Collectible?.TransitionableProps == null) continue;
				try
				{
					ItemStack was = s.Itemstack;
					s.Itemstack.Collectible.UpdateAndGetTransitionStates(this.Api.World, s);
					if (s.Itemstack != was)
					{
						s.MarkDirty();
						ch = true;
					}
				}
				catch (Exception)
				{
				}
			}
			if (ch) this.MarkDirty(true);
		}

		private int dataVer;
		private int lastStatus = -1;
		private int[] availCache;
		private int availVer;
		private long availMs;

		/// <summary>
		/// Batches notices per buyer and item label. The first sale is copied into the queue and
		/// schedules a flush in 3 seconds; later sales in that window add to its quantity and sum,
		/// so three sales of 2 make one notice for 6. Nothing is queued without an owner or when
		/// the owner is the buyer.
		/// </summary>
		private void NotifySale(StallSale sale, Vintagestory.API.Server.IServerPlayer by)
		{
			if (this.Api?.Side != EnumAppSide.Server || sale == null || string.IsNullOrEmpty(this.OwnerUid) || by?.PlayerUID == this.OwnerUid) return;
			string key = by?.PlayerUID + "|" + sale.What;
			if (this.notifyQueue.TryGetValue(key, out var q))
			{
				q.Item1.Qty += sale.Qty;
				q.Item1.Sum += sale.Sum;
				return;
			}
			this.notifyQueue[key] = (new StallSale { Who = sale.Who, What = sale.What, Qty = sale.Qty, Sum = sale.Sum, Code = sale.Code, Base = sale.Base }, by);
			this.RegisterDelayedCallback(_ => this.FlushNotify(key), 3000);
		}

		/// <summary>
		/// Removes the batch and drops it when the owner is offline. The language falls back to
		/// "ru". A label starting with "⇄ " marks a buy, and those two characters are stripped. X
		/// and Z are given relative to the default spawn; Y is absolute.
		/// </summary>
		private void FlushNotify(string key)
		{
			if (!this.notifyQueue.Remove(key, out var q)) return;
			if (!(this.Api.World.PlayerByUid(this.OwnerUid) is Vintagestory.API.Server.IServerPlayer o) || o.ConnectionState != EnumClientState.Playing) return;
			string lang = o.LanguageCode ?? "ru";
			string shop = !string.IsNullOrWhiteSpace(this.ShopName) ? this.ShopName : Lang.GetL(lang, this is BECounter ? "evrorex:sale-notify-counter" : "evrorex:sale-notify-stall");
			bool buy = q.Item1.What.StartsWith("⇄ ");
			string thing = buy ? q.Item1.What.Substring(2) : q.Item1.What;
			thing = MarketBoard.LocalizeL(lang, thing, q.Item1.Code, q.Item1.Base);
			string msg = Lang.GetL(lang, buy ? "evrorex:sale-notify-buy" : "evrorex:sale-notify-sell", shop, q.Item1.Who, q.Item1.Qty,
				thing, SyriLor.Format(q.Item1.Sum),
				this.Pos.X - this.Api.World.DefaultSpawnPosition.XYZInt.X, this.Pos.Y, this.Pos.Z - this.Api.World.DefaultSpawnPosition.XYZInt.Z);
			o.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification, null);
		}

		/// <summary>
		/// Reads the block's stallPlaces attribute; a missing or unparsable value gives null.
		/// </summary>
		protected virtual float[][] RawPlaces()
		{
			try
			{
				return this.Block?.Attributes?["stallPlaces"]?.AsObject<float[][]>();
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Same as RawPlaces for the stallDecor attribute.
		/// </summary>
		protected virtual float[] RawDecor()
		{
			try
			{
				return this.Block?.Attributes?["stallDecor"]?.AsObject<float[]>();
			}
			catch (Exception)
			{
			}
			return null;
		}
	}

	/// <summary>Price bounds of the crown order fields: the stall's own price bounds.</summary>
	public static class StallRules
	{
		public const int MinPrice = 0;

		public const int MaxPrice = BEStall.MaxPrice;
	}
}
