/*
 * Two plain data holders for the order queue. One is a queued order with its status text and the
 * times it was added and last updated. The other is a set of counts per status, which the workflow
 * service publishes through its StatisticsChanged event.
 */
using System;
using System.Data.SQLite;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using Selvaren.Communication;
using Selvaren.Configuration;
using Selvaren.Core.Data;
using Selvaren.Data;
using Selvaren.Models;

namespace Selvaren.Services
{
    /// <summary>
    /// Элемент очереди заданий
    /// </summary>
    class OrderItem
    {
        public RequestPost Order { get; set; }
        public string Status { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Статистика очереди заданий
    /// </summary>
    public class OrderQueueStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
