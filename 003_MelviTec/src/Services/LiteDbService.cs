/*
 * Stores and looks up POS payment messages in the posMessages collection of a LiteDB file, opening
 * and disposing the database on every call. Save enforces a unique VoucherNumber index, so a
 * repeated voucher fails and is rethrown as HardwareAccessException; Get returns the first match
 * or null.
 */
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using LiteDB;
using System.Linq;

namespace MelviTec.Services
{
    internal class LiteDbService
    {
        public static PosMessage Get(string correlationNumber)
        {
            using var db = new LiteDatabase(@"MyData.db");

            return db.GetCollection<PosMessage>("posMessages")
                     .Find(x => x.VoucherNumber == correlationNumber)
                     .ToList().FirstOrDefault();
        }

        public static void Save(PosMessage msg)
        {
            try
            {
                using var db = new LiteDatabase(@"MyData.db");

                var coll = db.GetCollection<PosMessage>("posMessages");

                coll.EnsureIndex(x => x.VoucherNumber, true);

                coll.Insert(msg);

            }
            catch (LiteException e)
            {
                throw new HardwareAccessException("Database error", e);
            }
        }

    }
}
