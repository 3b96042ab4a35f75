namespace GameState
{
    /// <summary>
    /// 難易度
    /// </summary>
    public enum Difficulty
    {
        /// <summary>
        /// 新規ご契約
        /// </summary>
        NewCustomer = 0,

        /// <summary>
        /// 提携
        /// </summary>
        Associate = 1,

        /// <summary>
        /// 業務提携
        /// </summary>
        BusinessPartner = 2,

        /// <summary>
        /// 出資
        /// </summary>
        Invested = 3,

        /// <summary>
        /// 業務委託
        /// </summary>
        Takeover = 4,
        
        /// <summary>
        /// 地獄1
        /// </summary>
        Hell1 = 10,

        /// <summary>
        /// 地獄2
        /// </summary>
        Hell2 = 15,

        /// <summary>
        /// 地獄3
        /// </summary>
        Hell3 = 20,

        /// <summary>
        /// 煉獄1
        /// </summary>
        Inferno1 = 21,

        /// <summary>
        /// 煉獄2
        /// </summary>
        Inferno2 = 22,

        /// <summary>
        /// 煉獄3
        /// </summary>
        Inferno3 = 23,
    }
}
