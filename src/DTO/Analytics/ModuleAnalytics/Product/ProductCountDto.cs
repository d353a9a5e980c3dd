/*
 * Product analytics results: product count, total and average price, largest discount, and the
 * names of recent products.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Product;

public class ProductCountDto
{
    public int TotalProducts { get; set; }
    public double TotalPrice { get; set; }
    public double AvgPrice { get; set; }
    public double MaxDiscount { get; set; }
}

public class RecentProductsDto
{
    public string? Name { get; set; }
}
