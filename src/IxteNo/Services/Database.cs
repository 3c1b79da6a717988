/*
 * Wraps a single SQLite database file: it hands out open connections, brings the schema up to
 * date, and offers small helpers for settings, the event log and ad-hoc parameterized SQL. Migrate
 * must run before anything else. It sets WAL mode, reads the highest version stored in
 * schema_version, and applies each pending entry of the Migrations array in its own transaction.
 * The public helpers Get, Set, Log, RecentLog, Execute and Query each open and dispose their own
 * pooled connection per call. As a result, two calls never share a transaction. They also assume
 * the settings and log tables from the first migration already exist.
 */
using Microsoft.Data.Sqlite;

namespace IxteNo.Services;

/// <summary>
/// Holds no state beyond the connection string, so an instance can be shared. All access goes
/// through the methods below, each of which opens and closes its own connection.
/// </summary>
public class Database
{
  /// <summary>
  /// Built once, when the instance is created, from whatever path AppPaths.Db yields at that
  /// moment. With Pooling on, the many short open/close cycles below reuse underlying SQLite
  /// handles instead of reopening the file each time.
  /// </summary>
  private readonly string _cs = new SqliteConnectionStringBuilder { DataSource = AppPaths.Db, Pooling = true }.ToString();

  /// <summary>
  /// Returns a connection that is already open. The caller owns it and must dispose it; every
  /// caller in this class does so with a using declaration.
  /// </summary>
  public SqliteConnection Open()
  {
    // A new SqliteConnection object is created on each call. Pooling only recycles the native
    // handle behind it, so connections are never shared between callers.
    var c = new SqliteConnection(_cs);
    // Opening creates the database file if it does not exist yet, using the default
    // read-write-create mode of the connection string. That is how the first Migrate call starts
    // from an empty file.
    c.Open();
    return c;
  }

  /// <summary>
  /// Equals the newest schema version this code knows. Entry i moves the database from version i to
  /// i+1, so 24 entries mean a fully migrated database records version 24.
  /// </summary>
  public static int SchemaCount => Migrations.Length;

  /// <summary>Cria o banco e aplica migrações pendentes (incrementais, numeradas).</summary>
  public void Migrate()
  {
    // One connection serves the whole migration run. The version read and every migration step
    // happen on it in sequence.
    using var c = Open();
    // WAL mode is stored in the database file itself, so setting it on every start is harmless. It
    // lets readers on other pooled connections keep working while a writer commits.
    Exec(c, "PRAGMA journal_mode=WAL;");
    // The version table must exist before the MAX query below can run. On a brand-new file this
    // creates it empty, which makes the next line report version 0.
    Exec(c, "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);");
    // COALESCE turns the NULL that MAX returns on an empty table into 0, so a new database starts
    // at migration index 0. The result comes back as a 64-bit integer and is narrowed with
    // Convert.ToInt32.
    int cur = Convert.ToInt32(Scalar(c, "SELECT COALESCE(MAX(version),0) FROM schema_version"));
    // Resumes from the stored version. For example, with cur = 22 and 24 migrations, indexes 22
    // and 23 run and record versions 23 and 24. If cur is already 24, or higher, the loop body
    // never runs.
    for (int v = cur; v < Migrations.Length; v++)
    {
      // Each migration gets its own transaction, so a migration and its version row either both
      // commit or neither does. Versions committed earlier stay committed even if a later
      // migration fails.
      using var tx = c.BeginTransaction();
      // A migration string may hold several statements separated by semicolons.
      // Microsoft.Data.Sqlite runs them all in one ExecuteNonQuery. The transaction must be passed
      // explicitly because the connection has an active transaction.
      Exec(c, Migrations[v], tx);
      // Records v + 1, not v, because entry v brings the database up to version v + 1. The next
      // start then resumes at index v + 1. The value is an int from the loop, so inlining it in
      // the SQL needs no parameter.
      Exec(c, $"INSERT INTO schema_version(version) VALUES ({v + 1})", tx);
      // If Exec above throws, Commit is never reached and disposing tx at the end of the iteration
      // rolls the transaction back. The exception then leaves Migrate with the stored version
      // still at the last successful step.
      tx.Commit();
    }
  }

  /// <summary>O índice i leva o banco da versão i para a versão i+1.</summary>
  private static readonly string[] Migrations =
  [
    // V1 — configurações e log
    """
    CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
    CREATE TABLE log (id INTEGER PRIMARY KEY AUTOINCREMENT, at TEXT NOT NULL DEFAULT (datetime('now','localtime')), kind TEXT NOT NULL, message TEXT NOT NULL);
    """,

    // V2 — usuários múltiplos (roles: admin | gerente | operador)
    """
    CREATE TABLE users (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        username TEXT NOT NULL UNIQUE COLLATE NOCASE,
        name TEXT NOT NULL,
        password_hash TEXT NOT NULL,
        role TEXT NOT NULL DEFAULT 'operador',
        active INTEGER NOT NULL DEFAULT 1,
        must_change INTEGER NOT NULL DEFAULT 0,
        last_login TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    INSERT INTO users(username, name, password_hash, role) SELECT 'admin', 'Administrador', value, 'admin' FROM settings WHERE key = 'admin_hash';
    DELETE FROM settings WHERE key = 'admin_hash';
    """,

    // V3 — pessoas (clientes / fornecedores / ambos) + campos fiscais preparados
    """
    CREATE TABLE people (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        kind TEXT NOT NULL DEFAULT 'F',
        name TEXT NOT NULL,
        trade_name TEXT,
        document TEXT,
        roles TEXT NOT NULL DEFAULT 'cliente',
        phone TEXT, whatsapp TEXT, email TEXT,
        zip TEXT, street TEXT, number TEXT, complement TEXT, district TEXT, city TEXT, state TEXT,
        notes TEXT,
        active INTEGER NOT NULL DEFAULT 1,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE UNIQUE INDEX ux_people_document ON people(document) WHERE document IS NOT NULL AND document <> '';
    CREATE INDEX ix_people_name ON people(name COLLATE NOCASE);
    """,

    // V4 — produtos, variações (cor/tamanho) e catálogo enxuto
    """
    CREATE TABLE product_groups (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL COLLATE NOCASE UNIQUE
    );
    CREATE TABLE products (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        code TEXT NOT NULL,
        name TEXT NOT NULL,
        group_id INTEGER REFERENCES product_groups(id),
        unit TEXT NOT NULL DEFAULT 'UN',
        brand TEXT,
        barcode TEXT,
        cost_price REAL,
        sale_price REAL NOT NULL DEFAULT 0,
        min_stock REAL,
        has_variants INTEGER NOT NULL DEFAULT 0,
        notes TEXT,
        ncm TEXT, cest TEXT, origin TEXT, cfop TEXT, cst TEXT, tax_unit TEXT,
        active INTEGER NOT NULL DEFAULT 1,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE UNIQUE INDEX ux_products_code ON products(code COLLATE NOCASE);
    CREATE UNIQUE INDEX ux_products_barcode ON products(barcode) WHERE barcode IS NOT NULL;
    CREATE INDEX ix_products_name ON products(name COLLATE NOCASE);
    CREATE TABLE product_variants (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        product_id INTEGER NOT NULL REFERENCES products(id),
        color TEXT NOT NULL DEFAULT '',
        size TEXT NOT NULL DEFAULT '',
        barcode TEXT,
        sale_price REAL,
        active INTEGER NOT NULL DEFAULT 1,
        UNIQUE(product_id, color, size)
    );
    CREATE UNIQUE INDEX ux_variants_barcode ON product_variants(barcode) WHERE barcode IS NOT NULL;
    """,

    // V5 — código/referência da peça
    """
    ALTER TABLE products ADD COLUMN reference TEXT;
    CREATE INDEX ix_products_reference ON products(reference COLLATE NOCASE);
    """,

    // V6 — estoque (razão de movimentações) + compras / pedidos de fornecedor
    """
    CREATE TABLE stock_movements (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        product_id INTEGER NOT NULL REFERENCES products(id),
        variant_id INTEGER NOT NULL DEFAULT 0,
        kind TEXT NOT NULL,
        qty REAL NOT NULL,
        unit_cost REAL,
        ref_type TEXT,
        ref_id INTEGER,
        note TEXT,
        user_name TEXT,
        at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE INDEX ix_mov_product ON stock_movements(product_id, variant_id);
    CREATE INDEX ix_mov_at ON stock_movements(at);
    CREATE TABLE purchase_orders (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        supplier_id INTEGER NOT NULL REFERENCES people(id),
        status TEXT NOT NULL DEFAULT 'aberto',
        expected_date TEXT,
        freight REAL NOT NULL DEFAULT 0,
        notes TEXT,
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        updated_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE TABLE purchase_items (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        order_id INTEGER NOT NULL REFERENCES purchase_orders(id),
        product_id INTEGER NOT NULL REFERENCES products(id),
        variant_id INTEGER NOT NULL DEFAULT 0,
        qty REAL NOT NULL,
        unit_cost REAL NOT NULL DEFAULT 0,
        received_qty REAL NOT NULL DEFAULT 0
    );
    CREATE INDEX ix_pitems_order ON purchase_items(order_id);
    """,

    // V7 — Financeiro: contas a pagar/receber + IE do cliente (NF-e/B2B)
    """
    ALTER TABLE people ADD COLUMN state_reg TEXT;
    CREATE TABLE fin_entries (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        kind TEXT NOT NULL,
        person_id INTEGER REFERENCES people(id),
        description TEXT NOT NULL,
        amount REAL NOT NULL,
        due_date TEXT NOT NULL,
        status TEXT NOT NULL DEFAULT 'aberto',
        paid_at TEXT,
        paid_amount REAL,
        method TEXT,
        note TEXT,
        ref_type TEXT,
        ref_id INTEGER,
        inst_no INTEGER NOT NULL DEFAULT 1,
        inst_total INTEGER NOT NULL DEFAULT 1,
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE INDEX ix_fin_kind_due ON fin_entries(kind, status, due_date);
    CREATE INDEX ix_fin_ref ON fin_entries(ref_type, ref_id);
    """,

    // V8 — embalagens de compra (caixa/pacote com fator x unidade)
    """
    CREATE TABLE product_packages (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        product_id INTEGER NOT NULL REFERENCES products(id),
        name TEXT NOT NULL,
        factor REAL NOT NULL,
        barcode TEXT,
        sale_price REAL,
        active INTEGER NOT NULL DEFAULT 1
    );
    CREATE UNIQUE INDEX ux_packages_barcode ON product_packages(barcode) WHERE barcode IS NOT NULL;
    ALTER TABLE purchase_items ADD COLUMN factor REAL NOT NULL DEFAULT 1;
    ALTER TABLE purchase_items ADD COLUMN pack_name TEXT;
    """,

    // V9 — Contas financeiras (caixa/banco/carteira) + vínculo por pagamento
    """
    CREATE TABLE fin_accounts (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL COLLATE NOCASE UNIQUE,
        kind TEXT NOT NULL DEFAULT 'caixa',
        initial_balance REAL NOT NULL DEFAULT 0,
        color TEXT NOT NULL DEFAULT '#0a8f82',
        active INTEGER NOT NULL DEFAULT 1
    );
    INSERT INTO fin_accounts(name,kind) VALUES('Caixa','caixa');
    ALTER TABLE fin_entries ADD COLUMN account_id INTEGER REFERENCES fin_accounts(id);
    UPDATE fin_entries SET account_id=1 WHERE status='pago';
    """,

    // V10 — PDV: vendas, itens e formas de pagamento
    """
    CREATE TABLE sales (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        customer_id INTEGER REFERENCES people(id),
        status TEXT NOT NULL DEFAULT 'concluida',
        subtotal REAL NOT NULL,
        discount REAL NOT NULL DEFAULT 0,
        total REAL NOT NULL,
        notes TEXT,
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        cancelled_at TEXT
    );
    CREATE INDEX ix_sales_at ON sales(created_at);
    CREATE TABLE sale_items (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        sale_id INTEGER NOT NULL REFERENCES sales(id),
        product_id INTEGER NOT NULL REFERENCES products(id),
        variant_id INTEGER NOT NULL DEFAULT 0,
        pack_name TEXT,
        factor REAL NOT NULL DEFAULT 1,
        qty REAL NOT NULL,
        unit_price REAL NOT NULL,
        unit_cost REAL
    );
    CREATE INDEX ix_sitems_sale ON sale_items(sale_id);
    CREATE TABLE sale_payments (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        sale_id INTEGER NOT NULL REFERENCES sales(id),
        method TEXT NOT NULL,
        amount REAL NOT NULL,
        account_id INTEGER REFERENCES fin_accounts(id),
        installments INTEGER NOT NULL DEFAULT 1,
        first_due TEXT
    );
    """,

    // V11 — cartões: máquinas (taxas/prazos), ciclos de recebimento e taxa real nos recebíveis
    """
    CREATE TABLE card_machines (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL COLLATE NOCASE UNIQUE,
        account_id INTEGER NOT NULL REFERENCES fin_accounts(id),
        debit_fee REAL NOT NULL DEFAULT 0, debit_days INTEGER NOT NULL DEFAULT 1,
        credit_fee REAL NOT NULL DEFAULT 0, credit_days INTEGER NOT NULL DEFAULT 30,
        inst_fee REAL NOT NULL DEFAULT 0, inst_days INTEGER NOT NULL DEFAULT 30,
        active INTEGER NOT NULL DEFAULT 1
    );
    CREATE TABLE card_batches (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        paid_at TEXT NOT NULL,
        account_id INTEGER NOT NULL REFERENCES fin_accounts(id),
        gross REAL NOT NULL, credited REAL NOT NULL, fee REAL NOT NULL,
        note TEXT, created_by TEXT, undone_at TEXT
    );
    ALTER TABLE fin_entries ADD COLUMN machine_id INTEGER REFERENCES card_machines(id);
    ALTER TABLE fin_entries ADD COLUMN fee_estimate REAL;
    ALTER TABLE fin_entries ADD COLUMN card_kind TEXT;
    ALTER TABLE fin_entries ADD COLUMN batch_id INTEGER REFERENCES card_batches(id);
    ALTER TABLE sale_payments ADD COLUMN machine_id INTEGER REFERENCES card_machines(id);
    CREATE INDEX ix_fin_machine ON fin_entries(machine_id, status);
    """,

    // V12 — categorias financeiras (flat, por natureza) + despesas fixas pré-cadastradas
    """
    CREATE TABLE fin_categories (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL,
        kind TEXT NOT NULL,
        sys TEXT,
        active INTEGER NOT NULL DEFAULT 1,
        UNIQUE(kind, name)
    );
    INSERT INTO fin_categories(name,kind,sys) VALUES ('Vendas','receber','venda'),('Outras receitas','receber','outras');
    INSERT INTO fin_categories(name,kind,sys) VALUES ('Compra de mercadoria','pagar','compra'),('Taxas de cartão','pagar','taxa_cartao'),('Outras despesas','pagar','outras');
    INSERT INTO fin_categories(name,kind) VALUES ('Aluguel','pagar'),('Salários e encargos','pagar'),('Água, luz e internet','pagar'),('Impostos e taxas','pagar'),('Fretes','pagar'),('Manutenção','pagar'),('Marketing','pagar');
    ALTER TABLE fin_entries ADD COLUMN category_id INTEGER REFERENCES fin_categories(id);
    UPDATE fin_entries SET category_id=(SELECT id FROM fin_categories WHERE sys='venda') WHERE ref_type='venda';
    UPDATE fin_entries SET category_id=(SELECT id FROM fin_categories WHERE sys='compra') WHERE ref_type='compra';
    UPDATE fin_entries SET category_id=(SELECT id FROM fin_categories WHERE sys='taxa_cartao') WHERE ref_type='taxa_cartao';
    UPDATE fin_entries SET category_id=(SELECT id FROM fin_categories WHERE sys='outras' AND kind=fin_entries.kind) WHERE category_id IS NULL;
    CREATE INDEX ix_fin_category ON fin_entries(category_id);
    """,

    // V13 — transferências entre contas + fechamento diário de caixa
    """
    CREATE TABLE fin_transfers (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        from_id INTEGER NOT NULL REFERENCES fin_accounts(id),
        to_id INTEGER NOT NULL REFERENCES fin_accounts(id),
        amount REAL NOT NULL,
        date TEXT NOT NULL,
        note TEXT,
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        undone_at TEXT
    );
    CREATE INDEX ix_transfers_date ON fin_transfers(date);
    CREATE TABLE cash_closings (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        account_id INTEGER NOT NULL REFERENCES fin_accounts(id),
        day TEXT NOT NULL,
        opening REAL NOT NULL, inflow REAL NOT NULL, outflow REAL NOT NULL, transfers REAL NOT NULL,
        expected REAL NOT NULL, counted REAL NOT NULL, diff REAL NOT NULL,
        adjusted INTEGER NOT NULL DEFAULT 0,
        note TEXT,
        closed_by TEXT,
        closed_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        reopened_at TEXT,
        reopened_by TEXT
    );
    CREATE UNIQUE INDEX ux_closing_open ON cash_closings(account_id, day) WHERE reopened_at IS NULL;
    INSERT INTO fin_categories(name,kind,sys) VALUES ('Sobra de caixa','receber','quebra'),('Falta de caixa','pagar','quebra');
    """,

    // V14 — perfis de permissão (templates customizáveis)
    """
    CREATE TABLE profiles (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL UNIQUE COLLATE NOCASE,
        perms TEXT NOT NULL
    );
    INSERT INTO profiles(name,perms) VALUES
        ('Vendedor','{"cadastros":1,"estoque":1,"vendas":2}'),
        ('Estoquista','{"cadastros":1,"estoque":2,"compras":2}'),
        ('Financeiro','{"cadastros":1,"vendas":1,"financeiro":2}');
    """,

    // V15 — formas de pagamento cadastráveis
    """
    CREATE TABLE pay_methods (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL UNIQUE COLLATE NOCASE,
        kind TEXT NOT NULL,
        account_id INTEGER REFERENCES fin_accounts(id),
        machine_id INTEGER REFERENCES card_machines(id),
        active INTEGER NOT NULL DEFAULT 1,
        sort INTEGER NOT NULL DEFAULT 0
    );
    ALTER TABLE sale_payments ADD COLUMN method_id INTEGER REFERENCES pay_methods(id);
    INSERT INTO pay_methods(name,kind,account_id) SELECT CASE WHEN (SELECT COUNT(*) FROM fin_accounts WHERE kind='caixa' AND active=1)>1 THEN 'Dinheiro ' || name ELSE 'Dinheiro' END,'dinheiro',id FROM fin_accounts WHERE kind='caixa' AND active=1;
    INSERT INTO pay_methods(name,kind,account_id) SELECT 'Pix ' || name,'pix',id FROM fin_accounts WHERE kind IN ('banco','carteira') AND active=1;
    INSERT INTO pay_methods(name,kind,machine_id) SELECT 'Débito ' || name,'debito',id FROM card_machines WHERE active=1;
    INSERT INTO pay_methods(name,kind,machine_id) SELECT 'Crédito ' || name,'credito',id FROM card_machines WHERE active=1;
    INSERT INTO pay_methods(name,kind) VALUES ('Fiado','prazo');
    UPDATE pay_methods SET sort=id;
    """,

    // V16 — devoluções completas de venda
    """
    CREATE TABLE sale_returns (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        sale_id INTEGER NOT NULL REFERENCES sales(id),
        total REAL NOT NULL,
        reason TEXT,
        mode TEXT NOT NULL,
        method_id INTEGER REFERENCES pay_methods(id),
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE INDEX ix_returns_sale ON sale_returns(sale_id);
    CREATE INDEX ix_returns_at ON sale_returns(created_at);
    CREATE TABLE sale_return_items (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        return_id INTEGER NOT NULL REFERENCES sale_returns(id),
        sale_item_id INTEGER NOT NULL REFERENCES sale_items(id),
        qty REAL NOT NULL,
        amount REAL NOT NULL
    );
    CREATE INDEX ix_ritems_item ON sale_return_items(sale_item_id);
    INSERT INTO fin_categories(name,kind,sys) VALUES ('Devoluções de vendas','pagar','devolucao');
    """,

    // V17 — Fiado: recebimentos ligados ao cliente + rateio no caixa
    """
    CREATE TABLE fiado_receipts (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        person_id INTEGER NOT NULL REFERENCES people(id),
        amount REAL NOT NULL,
        balance_after REAL NOT NULL,
        method_id INTEGER REFERENCES pay_methods(id),
        method TEXT NOT NULL,
        account_id INTEGER REFERENCES fin_accounts(id),
        paid_at TEXT NOT NULL,
        note TEXT,
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE INDEX ix_fiado_person ON fiado_receipts(person_id);
    ALTER TABLE fin_entries ADD COLUMN receipt_id INTEGER;
    ALTER TABLE fin_entries ADD COLUMN split_of INTEGER;
    CREATE INDEX ix_fin_receipt ON fin_entries(receipt_id);
    """,

    // V18 — Orçamentos e comandas salvas: rascunhos nomeáveis com itens serializados
    """
    CREATE TABLE sale_drafts (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        kind TEXT NOT NULL,
        customer_id INTEGER REFERENCES people(id),
        discount REAL NOT NULL DEFAULT 0,
        notes TEXT,
        valid_until TEXT,
        label TEXT,
        items TEXT NOT NULL,
        status TEXT NOT NULL DEFAULT 'aberto',
        sale_id INTEGER REFERENCES sales(id),
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime'))
    );
    CREATE INDEX ix_drafts_kind ON sale_drafts(kind, status);
    """,

    // V19 — Comissões: % por usuário, por produto e no item de venda + vendedor da venda
    """
    ALTER TABLE users ADD COLUMN commission_pct REAL;
    ALTER TABLE products ADD COLUMN commission_pct REAL;
    ALTER TABLE sales ADD COLUMN seller TEXT;
    ALTER TABLE sale_items ADD COLUMN commission_pct REAL;
    """,

    // V20 — Inventário: contagem por variação
    """
    CREATE TABLE inventories (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        name TEXT NOT NULL,
        group_id INTEGER REFERENCES product_groups(id),
        status TEXT NOT NULL DEFAULT 'aberto',
        note TEXT,
        created_by TEXT,
        created_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        closed_at TEXT,
        summary TEXT
    );
    CREATE TABLE inventory_items (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        inventory_id INTEGER NOT NULL REFERENCES inventories(id),
        product_id INTEGER NOT NULL REFERENCES products(id),
        variant_id INTEGER NOT NULL DEFAULT 0,
        counted REAL NOT NULL,
        expected REAL NOT NULL,
        counted_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        UNIQUE(inventory_id, product_id, variant_id)
    );
    """,

    // V21 — Troca: vínculo entre devolução e nova venda
    """
    ALTER TABLE sale_returns ADD COLUMN exchange_sale_id INTEGER;
    ALTER TABLE sales ADD COLUMN exchange_return_id INTEGER;
    """,

    // V22 — tipo de movimentação entre contas + abertura de caixa
    """
    ALTER TABLE fin_transfers ADD COLUMN kind TEXT NOT NULL DEFAULT 'transferencia';
    CREATE TABLE cash_openings (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        account_id INTEGER NOT NULL REFERENCES fin_accounts(id),
        day TEXT NOT NULL,
        expected REAL NOT NULL,
        counted REAL NOT NULL,
        diff REAL NOT NULL,
        adjusted INTEGER NOT NULL DEFAULT 0,
        note TEXT,
        opened_by TEXT,
        opened_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        undone_at TEXT
    );
    CREATE INDEX ix_openings_day ON cash_openings(account_id, day);
    """,

    // V23 — NFC-e: documentos fiscais emitidos para vendas
    """
    CREATE TABLE fiscal_docs (
        id INTEGER PRIMARY KEY AUTOINCREMENT,
        sale_id INTEGER NOT NULL REFERENCES sales(id),
        kind TEXT NOT NULL DEFAULT 'nfce',
        env TEXT NOT NULL,
        serie INTEGER NOT NULL,
        number INTEGER NOT NULL,
        chave TEXT,
        status TEXT NOT NULL,
        cstat INTEGER,
        xmotivo TEXT,
        protocol TEXT,
        xml TEXT,
        qr TEXT,
        total REAL NOT NULL DEFAULT 0,
        issued_at TEXT NOT NULL DEFAULT (datetime('now','localtime')),
        authorized_at TEXT,
        cancel_protocol TEXT,
        cancel_reason TEXT,
        cancelled_at TEXT,
        created_by TEXT
    );
    CREATE UNIQUE INDEX ux_fdoc_num ON fiscal_docs(env, kind, serie, number) WHERE status <> 'rejeitada';
    CREATE INDEX ix_fdoc_sale ON fiscal_docs(sale_id);
    """,

    // V24 — referência do fornecedor no pedido de compra
    """
    ALTER TABLE purchase_orders ADD COLUMN supplier_ref TEXT;
    """,
  ];

  // ---------- helpers de SQL (curtos, sempre parametrizados) ----------

  private static void Exec(SqliteConnection c, string sql, SqliteTransaction? tx = null, params (string, object?)[] p)
  {
    // Takes an optional transaction because Migrate runs its steps inside one. Callers that pass
    // null run the statement in autocommit mode.
    using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql;
    // Unlike Execute and Query, this passes each value exactly as given, without turning null into
    // DBNull.Value. Every call in this class passes non-null values or no parameters.
    foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v);
    // The affected-row count is discarded. Callers here only need the statement to run or throw.
    cmd.ExecuteNonQuery();
  }

  /// <summary>
  /// Has no transaction parameter. It is only used where no transaction is open on the connection:
  /// the version read in Migrate and the settings lookup in Get.
  /// </summary>
  private static object? Scalar(SqliteConnection c, string sql, params (string, object?)[] p)
  {
    // Each call creates and disposes its own command on the caller's connection. The connection
    // itself stays open for the caller.
    using var cmd = c.CreateCommand(); cmd.CommandText = sql;
    // Parameter names include the $ prefix, matching the placeholders in the SQL, for example
    // ("$k", key) for $k.
    foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v);
    // ExecuteScalar yields null when the query returns no row, and DBNull when the first column is
    // SQL NULL. Both cases come back as plain null, so callers test a single value.
    var r = cmd.ExecuteScalar(); return r is DBNull ? null : r;
  }

  /// <summary>
  /// Returns null when the key has no row. The value column is NOT NULL TEXT, so any stored value
  /// arrives as a string and the as-cast passes it through.
  /// </summary>
  public string? Get(string key) { using var c = Open(); return Scalar(c, "SELECT value FROM settings WHERE key=$k", ("$k", key)) as string; }

  /// <summary>
  /// Inserts the key or overwrites its value. Calling it twice with the same key leaves one row
  /// holding the last value.
  /// </summary>
  public void Set(string key, string value)
  {
    // Needs the settings table from the first migration, so Migrate must have run on this database
    // first.
    using var c = Open();
    // The upsert depends on key being the PRIMARY KEY of settings. ON CONFLICT(key) only fires
    // against a unique constraint on that column. The $v parameter is bound once and used in both
    // the VALUES list and the UPDATE branch.
    Exec(c, "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v", null, ("$k", key), ("$v", value));
  }

  /// <summary>
  /// Appends one row per call. The id and the timestamp are filled in by the table defaults.
  /// </summary>
  public void Log(string kind, string message)
  {
    // Each log entry is written on its own connection in autocommit mode. An entry therefore
    // persists even if a later operation in the same flow fails.
    using var c = Open();
    // The at column is left to its default, datetime('now','localtime'). That stores local
    // wall-clock text such as "2024-05-01 14:03:22" rather than UTC.
    Exec(c, "INSERT INTO log(kind,message) VALUES($k,$m)", null, ("$k", kind), ("$m", message));
  }

  /// <summary>
  /// Returns at most n entries, newest first. Tuple fields are named in the signature but filled
  /// positionally from the untyped list below.
  /// </summary>
  public List<(string at, string kind, string message)> RecentLog(int n = 50)
  {
    // Uses a raw command instead of Query so it can build typed tuples directly. The connection,
    // command and reader are all disposed when the method returns.
    using var c = Open(); using var cmd = c.CreateCommand();
    // Orders by id rather than by at, because ids grow with insertion order and at is text with
    // one-second resolution. SQLite treats a negative LIMIT as no limit, and n = 0 returns an
    // empty list.
    cmd.CommandText = "SELECT at, kind, message FROM log ORDER BY id DESC LIMIT $n";
    // The limit is bound as a parameter instead of formatted into the SQL.
    cmd.Parameters.AddWithValue("$n", n);
    // The unnamed tuple list converts implicitly to the named return type, since only element
    // names differ.
    using var r = cmd.ExecuteReader(); var list = new List<(string, string, string)>();
    while (r.Read()) list.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
    // All three columns are NOT NULL in the log table, so GetString never meets a NULL.
    return list;
  }

  /// <summary>Executa SQL parametrizado e retorna o número de linhas afetadas.</summary>
  public int Execute(string sql, params (string, object?)[] p)
  {
    // Opens a fresh connection per call, so consecutive Execute calls cannot share a transaction.
    // Each statement commits on its own.
    using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
    // A null value is sent as DBNull.Value, so passing null stores SQL NULL, for example ("$note",
    // null) for an optional note column.
    foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
    // Returns ExecuteNonQuery's count of rows changed by INSERT, UPDATE or DELETE statements. An
    // UPDATE that matches nothing returns 0 without an error.
    return cmd.ExecuteNonQuery();
  }

  /// <summary>
  /// Runs a parameterized SELECT and builds a list by calling map once per row. Returns an empty
  /// list when no row matches.
  /// </summary>
  public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] p)
  {
    // Each query runs on its own pooled connection. The results are fully read into memory before
    // that connection is disposed.
    using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
    // Same null handling as Execute: a null argument binds as SQL NULL. Note that WHERE col = $p
    // never matches when $p is NULL.
    foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
    // The reader is disposed when the method returns. The map function must copy values out of the
    // current row rather than keep the reader itself.
    using var r = cmd.ExecuteReader(); var list = new List<T>();
    while (r.Read()) list.Add(map(r));
    // The list is complete when returned and holds no reference to the closed connection.
    return list;
  }
}
