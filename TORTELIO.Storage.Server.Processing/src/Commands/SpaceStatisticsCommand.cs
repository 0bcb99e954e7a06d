/*
 * Writes a storage usage report as a semicolon-separated CSV. It fetches statistic rows with all
 * three filters null. The report starts with a totals section, then a per-extension size breakdown
 * sorted largest first. It ends with one line per row giving size, count, extension and owner. The
 * file goes into a statistics folder under the application base directory, named by the current
 * UTC tick count, and its path is printed to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bralanor.Msa.Common.Services.Commands;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class SpaceStatisticsCommand : ICommand
    {
        private readonly IStatisticRepository _statisticRepository;

        public SpaceStatisticsCommand ( IStatisticRepository statisticRepository )
        {
            _statisticRepository = statisticRepository;
        }

        public void Dispose ( )
        {
        }

        public void Execute ( )
        {
            var list = _statisticRepository . GetUser ( null , null , null );

            var stringBuilder = new StringBuilder ( 600000 );

            // With no rows, the totals and type sections are skipped. The file then holds only a
            // blank line and the detail header.
            if ( list . Any ( ) )
            {
                var allSize = list . Sum ( x => x . Size );
                var allCnt = list . Sum ( x => x . Count );
                stringBuilder . AppendLine ( "Total Size KB;Total Count;" );
                stringBuilder . AppendLine ( $"{allSize};{allCnt};" );
                stringBuilder . AppendLine ( );

                // Rows whose MIME types give the same extension fall into one group, so their
                // sizes are summed together.
                var group = list . GroupBy ( x => x . MimeType . GetExtensionSafe ( ) );
                var types = new Dictionary < string , long > ( list . Count );
                foreach ( var mime in group )
                {
                    if ( !mime . Any ( ) )
                    {
                        continue;
                    }

                    // Each extension maps to the summed size of its rows. For example, rows of 30
                    // and 12 under one extension store 42.
                    types [ mime . Key ] = mime . Sum ( x => x . Size );
                }

                var sortTypes = types . OrderByDescending ( x => x . Value );
                stringBuilder . AppendLine ( "File type;Total Size;" );
                foreach ( var (key, value) in sortTypes )
                {
                    stringBuilder . AppendLine ( $"{key};{value};" );
                }
            }

            stringBuilder . AppendLine ( );

            stringBuilder . AppendLine ( "Size KB;Count;MimeType;OwnerId;" );
            foreach ( var statistic in list )
            {
                stringBuilder . AppendLine ( $"{statistic.Size};{statistic.Count};{statistic.MimeType.GetExtensionSafe()};{statistic.OwnerId};" );
            }

            var pathStatistics = Path . Combine ( AppDomain . CurrentDomain . BaseDirectory , "statistics" );
            if ( !Directory . Exists ( pathStatistics ) )
            {
                Directory . CreateDirectory ( pathStatistics );
            }

            // Tick-based names give each run its own file instead of reusing an earlier report's
            // name.
            var path = Path . Combine ( pathStatistics , $"{DateTime.UtcNow.Ticks}.csv" );
            File . WriteAllText ( path , stringBuilder . ToString ( ) , Encoding . UTF8 );
            Console . WriteLine ( "Create statistics: " + path );
        }
    }
}
