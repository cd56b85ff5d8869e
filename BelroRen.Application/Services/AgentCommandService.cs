/*
 * Builds agent data requests and heartbeats for a tenant from fixed values, without contacting any
 * agent or database. CreateRefreshRequestAsync picks a read-only SQL statement for a metric id
 * through BuildReadOnlySql. It wraps that statement, with a fixed SQL Server data source and
 * connection parameters, in an AgentDataRequest. GetHeartbeatAsync reports a connected agent with
 * a constant latency. Both methods derive the agent id from the tenant id in the same way, so a
 * request and a heartbeat for one tenant name the same agent. The class keeps no state between
 * calls, so the methods can be called in any order.
 */
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Services;

/// <summary>
/// Stub agent command / heartbeat service — returns mock data.
/// </summary>
public sealed class AgentCommandService : IAgentCommandService
{
    /// <summary>
    /// Data source written into every query. Its server and database names also appear as separate
    /// literals in the Parameters dictionary, so changing them here does not change those entries.
    /// </summary>
    private const string AdventureWorksDataSource = "SQLSERVER://sql01.example/AdventureWorks2019";

    /// <summary>
    /// Returns an already completed task, so awaiting callers never yield. The metric id only
    /// selects which fixed SQL text is used and is never concatenated into it. It reaches the agent
    /// only as the MetricId property and the metric_id parameter. Because the method is not async,
    /// a null tenantContext throws NullReferenceException at the call, when TenantId is read,
    /// rather than when the task is awaited.
    /// </summary>
    public Task<AgentDataRequest> CreateRefreshRequestAsync(
        TenantContext tenantContext,
        string metricId,
        CancellationToken cancellationToken)
    {
        // The tenant id goes into both the query and its parameters. An id with no matching case
        // still yields a query, the default recent-orders SQL, rather than an error. For example,
        // manufacturing/downtime-minutes averages the lateness of the latest 50 orders ending
        // within 14 days of the last end date, capping each at 240 minutes, so an order 300
        // minutes late counts as 240. production/output-trend ranks weeks newest first and keeps
        // ranks 2 to 9, returning eight weeks oldest first and leaving out the newest week.
        var query = new EnterpriseReadQuery
        {
            TenantId = tenantContext.TenantId,
            MetricId = metricId,
            DataSource = AdventureWorksDataSource,
            SqlText = BuildReadOnlySql(metricId),
            Parameters = new Dictionary<string, string>
            {
                ["server"] = "sql01.example",
                ["database"] = "AdventureWorks2019",
                ["tenant_id"] = tenantContext.TenantId,
                ["metric_id"] = metricId,
            }
        };

        // The agent id is the tenant id with an agent- prefix, so tenant t1 gives agent-t1.
        // GetHeartbeatAsync builds it the same way, and the two formats must stay in step for a
        // request and a heartbeat to refer to one agent.
        return Task.FromResult(new AgentDataRequest
        {
            TenantId = tenantContext.TenantId,
            AgentId = $"agent-{tenantContext.TenantId}",
            Query = query
        });
    }

    /// <summary>
    /// Always reports a Connected agent for the tenant without checking any real agent, and
    /// completes synchronously.
    /// </summary>
    public Task<AgentHeartbeat> GetHeartbeatAsync(
        TenantContext tenantContext,
        CancellationToken cancellationToken)
    {
        // DateTimeOffset.UtcNow is read twice, so ConnectedAtUtc lands six hours before
        // LastSeenUtc, give or take the ticks between the two reads. For example, a call at 12:00
        // UTC gives a connection time of about 06:00 and a last-seen time of 12:00. Status and the
        // 184 ms latency are constants.
        return Task.FromResult(new AgentHeartbeat
        {
            TenantId = tenantContext.TenantId,
            AgentId = $"agent-{tenantContext.TenantId}",
            Status = "Connected",
            LatencyMilliseconds = 184,
            ConnectedAtUtc = DateTimeOffset.UtcNow.AddHours(-6),
            LastSeenUtc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Maps a metric id to a fixed statement by exact, case-sensitive string match. Any other id,
    /// including null or a differently cased id, falls to the discard arm and returns the 25 latest
    /// sales orders. Most statements find the latest date in their table through an anchor CTE and
    /// measure their window back from it rather than from the current date, so results follow the
    /// data's last activity. NULLIF turns a zero denominator into NULL instead of a division error.
    /// Each concatenated fragment starts with a space or follows one, so new fragments need the
    /// same spacing or keywords run together.
    /// </summary>
    private static string BuildReadOnlySql(string metricId) => metricId switch
    {
        "manufacturing/oee-overall" =>
            "WITH anchor AS (" +
            " SELECT MAX(StartDate) AS MaxStartDate" +
            " FROM Production.WorkOrder" +
            ") " +
            "SELECT CAST(100.0 * SUM(wo.OrderQty - wo.ScrappedQty) / NULLIF(SUM(wo.OrderQty), 0) AS decimal(5,2)) AS OeePercent " +
            "FROM Production.WorkOrder wo " +
            "CROSS JOIN anchor " +
            "WHERE wo.StartDate >= DATEADD(DAY, -30, anchor.MaxStartDate);",
        "manufacturing/scrap-rate-trend" =>
            "WITH anchor AS (" +
            " SELECT MAX(StartDate) AS MaxStartDate" +
            " FROM Production.WorkOrder" +
            "), weekly_scrap AS (" +
            " SELECT DATEPART(ISO_WEEK, wo.StartDate) AS IsoWeek," +
            " CAST(100.0 * SUM(wo.ScrappedQty) / NULLIF(SUM(wo.OrderQty), 0) AS decimal(5,2)) AS ScrapRatePercent" +
            " FROM Production.WorkOrder wo" +
            " CROSS JOIN anchor" +
            " WHERE wo.StartDate >= DATEADD(WEEK, -6, anchor.MaxStartDate)" +
            " GROUP BY DATEPART(ISO_WEEK, wo.StartDate)" +
            ") " +
            "SELECT IsoWeek, ScrapRatePercent FROM weekly_scrap ORDER BY IsoWeek;",
        "manufacturing/downtime-minutes" =>
            "WITH anchor AS (" +
            " SELECT MAX(EndDate) AS MaxEndDate" +
            " FROM Production.WorkOrder" +
            " WHERE EndDate IS NOT NULL" +
            "), recent_orders AS (" +
            " SELECT TOP (50) CASE WHEN wo.EndDate > wo.DueDate THEN DATEDIFF(MINUTE, wo.DueDate, wo.EndDate) ELSE 0 END AS DelayMinutes" +
            " FROM Production.WorkOrder wo" +
            " CROSS JOIN anchor" +
            " WHERE wo.EndDate IS NOT NULL" +
            " AND wo.EndDate >= DATEADD(DAY, -14, anchor.MaxEndDate)" +
            " ORDER BY wo.EndDate DESC" +
            ") " +
            "SELECT CAST(AVG(CASE WHEN DelayMinutes > 240 THEN 240 ELSE DelayMinutes END) AS decimal(10,2)) AS DowntimeMinutes FROM recent_orders;",
        "inventory/critical-stockouts" =>
            "SELECT TOP (10)" +
            " p.Name AS PartName," +
            " l.Name AS LocationName," +
            " CASE" +
            " WHEN pi.Quantity <= 0 OR CAST(pi.Quantity AS decimal(18,2)) / NULLIF(CAST(p.SafetyStockLevel AS decimal(18,2)), 0) <= 0.25 THEN 'Critical'" +
            " WHEN CAST(pi.Quantity AS decimal(18,2)) / NULLIF(CAST(p.SafetyStockLevel AS decimal(18,2)), 0) <= 0.60 THEN 'Warning'" +
            " ELSE 'Optimal'" +
            " END AS StockStatus," +
            " CONCAT(CAST(pi.Quantity AS int), ' / ', CAST(p.SafetyStockLevel AS int), ' safety') AS Coverage" +
            " FROM Production.ProductInventory pi" +
            " INNER JOIN Production.Product p ON p.ProductID = pi.ProductID" +
            " INNER JOIN Production.Location l ON l.LocationID = pi.LocationID" +
            " WHERE p.SafetyStockLevel > 0" +
            " AND pi.Quantity < p.SafetyStockLevel" +
            " ORDER BY CAST(pi.Quantity AS decimal(18,2)) / NULLIF(CAST(p.SafetyStockLevel AS decimal(18,2)), 0), pi.Quantity ASC, p.Name ASC;",
        "production/work-orders-due-today" =>
            "WITH anchor AS (" +
            " SELECT MAX(CAST(DueDate AS date)) AS MaxDueDate" +
            " FROM Production.WorkOrder" +
            " WHERE EndDate IS NULL OR EndDate > DueDate" +
            ") " +
            "SELECT COUNT(*) AS WorkOrdersDueToday " +
            "FROM Production.WorkOrder wo " +
            "CROSS JOIN anchor " +
            "WHERE CAST(wo.DueDate AS date) = anchor.MaxDueDate " +
            "AND (wo.EndDate IS NULL OR wo.EndDate > wo.DueDate);",
        "purchasing/vendor-on-time-rate" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Purchasing.PurchaseOrderHeader" +
            "), purchase_order_quality AS (" +
            " SELECT poh.PurchaseOrderID, MAX(pod.DueDate) AS PromisedDueDate, poh.ShipDate," +
            " SUM(CAST(pod.OrderQty AS decimal(18,2))) AS OrderedQty," +
            " SUM(CAST(pod.StockedQty AS decimal(18,2))) AS StockedQty" +
            " FROM Purchasing.PurchaseOrderHeader poh" +
            " INNER JOIN Purchasing.PurchaseOrderDetail pod ON pod.PurchaseOrderID = poh.PurchaseOrderID" +
            " CROSS JOIN anchor" +
            " WHERE poh.OrderDate >= DATEADD(QUARTER, -1, anchor.MaxOrderDate)" +
            " AND poh.ShipDate IS NOT NULL" +
            " GROUP BY poh.PurchaseOrderID, poh.ShipDate" +
            ") " +
            "SELECT CAST(100.0 * SUM(CASE WHEN ShipDate <= PromisedDueDate AND StockedQty >= OrderedQty * 0.98 THEN 1 ELSE 0 END) / NULLIF(COUNT(*), 0) AS decimal(10,2)) AS ServiceLevel " +
            "FROM purchase_order_quality;",
        "production/output-trend" =>
            "WITH weekly_throughput AS (" +
            " SELECT" +
            " CONCAT(DATEPART(YEAR, wo.EndDate), '-W', RIGHT('00' + CAST(DATEPART(ISO_WEEK, wo.EndDate) AS varchar(2)), 2)) AS WeekLabel," +
            " DATEPART(YEAR, wo.EndDate) AS YearNumber," +
            " DATEPART(ISO_WEEK, wo.EndDate) AS IsoWeek," +
            " COUNT(*) AS CompletedOrders" +
            " FROM Production.WorkOrder wo" +
            " WHERE wo.EndDate IS NOT NULL" +
            " GROUP BY DATEPART(YEAR, wo.EndDate), DATEPART(ISO_WEEK, wo.EndDate)" +
            ")," +
            " ranked_weeks AS (" +
            " SELECT WeekLabel, YearNumber, IsoWeek, CompletedOrders," +
            " ROW_NUMBER() OVER (ORDER BY YearNumber DESC, IsoWeek DESC) AS SortRank" +
            " FROM weekly_throughput" +
            ")" +
            " SELECT WeekLabel, CompletedOrders" +
            " FROM ranked_weeks WHERE SortRank BETWEEN 2 AND 9 ORDER BY YearNumber, IsoWeek;",
        "warehouse/low-stock-items" =>
            "SELECT TOP (10)" +
            " p.Name AS ProductName, SUM(pi.Quantity) AS OnHand, MAX(p.SafetyStockLevel) AS SafetyStockLevel" +
            " FROM Production.ProductInventory pi" +
            " INNER JOIN Production.Product p ON p.ProductID = pi.ProductID" +
            " GROUP BY p.Name" +
            " HAVING SUM(pi.Quantity) < MAX(p.SafetyStockLevel)" +
            " ORDER BY (MAX(p.SafetyStockLevel) - SUM(pi.Quantity)) DESC, p.Name ASC;",
        "finance/revenue-mtd" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Sales.SalesOrderHeader" +
            ") " +
            "SELECT CAST(SUM(soh.SubTotal) AS decimal(18,2)) AS RevenueMtd " +
            "FROM Sales.SalesOrderHeader soh " +
            "CROSS JOIN anchor " +
            "WHERE soh.OrderDate >= DATEFROMPARTS(YEAR(anchor.MaxOrderDate), MONTH(anchor.MaxOrderDate), 1) " +
            "AND soh.OrderDate <= anchor.MaxOrderDate;",
        "finance/gross-margin-pct" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Sales.SalesOrderHeader" +
            ") " +
            "SELECT CAST(100.0 * SUM(sod.LineTotal - (p.StandardCost * sod.OrderQty)) / NULLIF(SUM(sod.LineTotal), 0) AS decimal(5,2)) AS GrossMarginPercent " +
            "FROM Sales.SalesOrderDetail sod " +
            "INNER JOIN Production.Product p ON p.ProductID = sod.ProductID " +
            "INNER JOIN Sales.SalesOrderHeader soh ON soh.SalesOrderID = sod.SalesOrderID " +
            "CROSS JOIN anchor " +
            "WHERE soh.OrderDate >= DATEFROMPARTS(YEAR(anchor.MaxOrderDate), MONTH(anchor.MaxOrderDate), 1) " +
            "AND soh.OrderDate <= anchor.MaxOrderDate;",
        "finance/dso-trend" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Sales.SalesOrderHeader" +
            " WHERE ShipDate IS NOT NULL" +
            "), shipment_lag AS (" +
            " SELECT DATEPART(ISO_WEEK, soh.OrderDate) AS IsoWeek, AVG(DATEDIFF(DAY, soh.OrderDate, soh.ShipDate)) AS AvgDaysToShip" +
            " FROM Sales.SalesOrderHeader soh" +
            " CROSS JOIN anchor" +
            " WHERE soh.ShipDate IS NOT NULL" +
            " AND soh.OrderDate >= DATEADD(WEEK, -6, anchor.MaxOrderDate)" +
            " GROUP BY DATEPART(ISO_WEEK, soh.OrderDate)" +
            ") " +
            "SELECT IsoWeek, CAST(AvgDaysToShip AS decimal(10,2)) AS AvgDaysToShip FROM shipment_lag ORDER BY IsoWeek;",
        "sales/average-order-value" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Sales.SalesOrderHeader" +
            ") " +
            "SELECT CAST(AVG(soh.TotalDue) AS decimal(18,2)) AS AverageOrderValue " +
            "FROM Sales.SalesOrderHeader soh " +
            "CROSS JOIN anchor " +
            "WHERE soh.OrderDate >= DATEADD(MONTH, -3, anchor.MaxOrderDate);",
        "purchasing/spend-trend" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Purchasing.PurchaseOrderHeader" +
            "), monthly_spend AS (" +
            " SELECT" +
            " DATEFROMPARTS(YEAR(poh.OrderDate), MONTH(poh.OrderDate), 1) AS MonthStart," +
            " CAST(SUM(poh.TotalDue) AS decimal(18,2)) AS TotalSpend" +
            " FROM Purchasing.PurchaseOrderHeader poh" +
            " CROSS JOIN anchor" +
            " WHERE poh.OrderDate >= DATEADD(MONTH, -6, anchor.MaxOrderDate)" +
            " GROUP BY DATEFROMPARTS(YEAR(poh.OrderDate), MONTH(poh.OrderDate), 1)" +
            ") " +
            "SELECT MonthStart, TotalSpend FROM monthly_spend ORDER BY MonthStart;",
        "hr/active-headcount" =>
            "SELECT COUNT(*) AS ActiveHeadcount FROM HumanResources.Employee;",
        "sales/top-customers" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Sales.SalesOrderHeader" +
            ") " +
            "SELECT TOP (10) CAST(c.CustomerID AS varchar(20)) AS CustomerCode, CAST(SUM(soh.TotalDue) AS decimal(18,2)) AS Revenue " +
            "FROM Sales.Customer c " +
            "INNER JOIN Sales.SalesOrderHeader soh ON soh.CustomerID = c.CustomerID " +
            "CROSS JOIN anchor " +
            "WHERE soh.OrderDate >= DATEADD(YEAR, -1, anchor.MaxOrderDate) " +
            "GROUP BY c.CustomerID ORDER BY SUM(soh.TotalDue) DESC;",
        "sales/by-territory" =>
            "WITH anchor AS (" +
            " SELECT MAX(OrderDate) AS MaxOrderDate" +
            " FROM Sales.SalesOrderHeader" +
            ") " +
            "SELECT st.Name AS Territory, CAST(SUM(soh.TotalDue) AS decimal(18,2)) AS Revenue " +
            "FROM Sales.SalesOrderHeader soh " +
            "INNER JOIN Sales.SalesTerritory st ON st.TerritoryID = soh.TerritoryID " +
            "CROSS JOIN anchor " +
            "WHERE soh.OrderDate >= DATEADD(MONTH, -6, anchor.MaxOrderDate) " +
            "GROUP BY st.Name ORDER BY SUM(soh.TotalDue) DESC;",
        _ => "SELECT TOP (25) SalesOrderID, OrderDate, TotalDue FROM Sales.SalesOrderHeader ORDER BY OrderDate DESC;"
    };
}
