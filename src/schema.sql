-- Shops and their credentials per platform (PlatformID 23 is XiaoHongShu).
-- AppKey, AppSecret, SessionKey and RefreshKey are stored encoded (Common.Encode); times are yyyy-MM-dd HH:mm:ss text.
CREATE TABLE IF NOT EXISTS ThirdPlatformManagement (
    AutoID INTEGER PRIMARY KEY AUTOINCREMENT,
    KSCustomer_ID TEXT NOT NULL,
    PlatformID INTEGER NOT NULL,
    AppKey TEXT,
    AppSecret TEXT,
    SessionKey TEXT,
    SessionKeyExpireTime TEXT,
    RefreshKey TEXT,
    RefreshKeyExpireTime TEXT,
    ShopID TEXT,
    AuthStatus INTEGER,
    Operator TEXT,
    UpdateTime TEXT
);
