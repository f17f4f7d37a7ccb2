namespace ROAVersion
{
  public class ROAVersion
  {
    /// <summary>
    /// Version string kept as a constant so every assembly that references it embeds the same value
    /// at compile time.
    /// </summary>
    public const string ROA_VER = "1.70.21.5000";
    public const string ROA_COPYRIGHT = "Copyright © Northwind Software 2022";
  }
}
