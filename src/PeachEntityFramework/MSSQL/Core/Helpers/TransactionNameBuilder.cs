using System;
using System.Collections.Generic;
using System.Linq;

namespace PeachEntityFramework.MSSQL.Core.Helpers {

    /// <summary>
    /// Builds the SQL Server transaction label.
    /// </summary>
    /// <remarks>
    /// SQL Server rejects transaction names longer than 32 characters. The session name, session id and
    /// table are fitted in that order into the room that remains, so the parts at the rear give ground first.
    /// </remarks>
    internal static class TransactionNameBuilder {

        private const int MaxLength = 32;

        public static string Build ( string tableName , string sessionName , string sessionId ) {

            int used = 0;

            string session = Fit ( sessionName , ref used );
            string id = Fit ( sessionId , ref used );
            string table = Fit ( tableName , ref used );

            // Parts that are null or empty are removed so the join never produces doubled or edge
            // dots.
            IEnumerable<string> parts = new [] { session , id , table }.Where ( part => !string.IsNullOrEmpty ( part ) );

            return string.Join ( "." , parts );
        }

        /// <summary>
        /// Clips a part to the room it has left, accounting for the separators as they are joined in.
        /// </summary>
        private static string Fit ( string part , ref int used ) {

            if ( string.IsNullOrEmpty ( part ) )
                return null;

            // The dot that will precede this part is reserved whenever something was already
            // placed. For example, a 20-character session leaves an id room of 32 - 20 - 1 = 11.
            int room = MaxLength - used - (used > 0 ? 1 : 0);

            // A part with no room is dropped entirely rather than left as a dangling dot.
            if ( room <= 0 )
                return null;

            string fitted = part.Substring ( 0 , Math.Min ( part.Length , room ) );

            // Counting the separator keeps the joined result at 32 or less. In that example, used
            // becomes 32, so the table's room is -1.
            used += fitted.Length + (used > 0 ? 1 : 0);

            return fitted;
        }
    }
}
