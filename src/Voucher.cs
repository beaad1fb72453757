/*
 * Sorts voucher nodes into the application's active, available and expired lists, and reports a
 * single status for one voucher. ValidateVoucher runs first for every voucher on both paths. It
 * sends force-expired vouchers, clock-tampered vouchers and vouchers with a future display time to
 * the expired list, and it records the display time in app.TicketsLastDisplayed.
 * PopulateVoucherDataLists then compares the Expiry and Ticket.Timeout tags with the current UTC
 * time, saves vouchers whose timeout has passed through the NodeStore, and returns them.
 * GetVoucherStatus applies the same tests to one node in a fixed order. Both paths change the
 * shared lists and the dictionary held by CoreApplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public static class Voucher
    {
        /// <summary>
        /// invalid covers a node that is not a Node.Voucher or that fails ValidateVoucher; none
        /// covers a voucher whose Tags are null.
        /// </summary>
        public enum VoucherStatus
        {
            active,
            available,
            expired,
            invalid,
            none
        }

        /// <summary>
        /// Static validation method that can be shared between platforms preserving core business logic
        /// </summary>
        public static bool ValidateVoucher(Node.Voucher voucher, CoreApplication app)
        {
            //if node tags or voucher ID is null should already been caught in GetVoucherToDisplay

            if(voucher.ForceExpired) //some vouchers might have auto expiry false ie. Golf. this is for those vouchers only
            {
                if(!app.ListExpiredVouchers.Contains(voucher)) app.ListExpiredVouchers.Add(voucher);
                return false;
            }

            // A voucher ID listed in VouchersTimeTampered counts as expired whatever its tags say.
            // Every rejection in this method also adds the voucher to ListExpiredVouchers, once
            // only, even when the caller is GetVoucherStatus.
            if(app.VouchersTimeTampered.Contains(voucher.ID))
            {
                if(!app.ListExpiredVouchers.Contains(voucher)) app.ListExpiredVouchers.Add(voucher);
                return false;
            }

            if(app.TicketsLastDisplayed.ContainsKey(voucher.ID))
            {
                //if LastDisplayed has been missresed that means app has been opened for today
                string DisplayedDateValue = app.TicketsLastDisplayed[voucher.ID];
                DateTime LastDisplayedDate = DisplayedDateValue.ToUTCDateTime().ToUniversalTime();

                // A stored time earlier than now is refreshed to now. A stored time at or after
                // now is rejected; for example, a stored 10:00 with the clock reading 09:00 sends
                // the voucher to the expired list.
                if(LastDisplayedDate < DateTime.UtcNow)
                {
                    voucher.LastDisplayed = DateTime.UtcNow;
                }
                else
                {
                    //shouldn't have reachdd here - voucher must have filtered out in GetVoucherToDisplay
                    if(!app.ListExpiredVouchers.Contains(voucher)) app.ListExpiredVouchers.Add(voucher);
                    return false;
                }
            }
            else
            {
                //hasn't been displayed on this device
                voucher.LastDisplayed = DateTime.UtcNow;
            }

            // Writes the time back in the universal sortable "u" format, which holds whole seconds
            // only, so the next call can parse it with ToUTCDateTime. Only vouchers that pass
            // reach this line, so a rejected voucher keeps its old entry.
            app.TicketsLastDisplayed[voucher.ID] = voucher.LastDisplayed.ToString("u");

            return true;
        }

        /// <summary>
        /// Rebuilds all three lists from scratch on each call. It returns only the vouchers whose
        /// daily timeout was found passed during this call. Every item must be a Node.Voucher, or
        /// the cast below throws InvalidCastException. Vouchers rejected by ValidateVoucher stay in
        /// the expired list it added them to.
        /// </summary>
        public static List<Node.Voucher> PopulateVoucherDataLists(IEnumerable<INode> listVouchers, NodeStore nodeStore, CoreApplication app)
        {
            //single action that clears and refreshes the whole dataset for active and expired ticket
            //to apply consistent logic

            app.ListActiveVouchers.Clear();
            app.ListAvailableVouchers.Clear();
            app.ListExpiredVouchers.Clear();

            List<Node.Voucher> listTimedOutVouchersToExpire = new List<Node.Voucher>();

            listVouchers.ForEach(ticket =>
            {
                //non-default
                Node.Voucher nodeVoucher = (Node.Voucher)ticket;

                //Basic validation of now Time and Last displayed
                bool isValidated = true;

                isValidated = ValidateVoucher(nodeVoucher, app);

                if(!isValidated)
                {
                    //no further processing required node has been added to expired list by Validation method if invalid
                    return;
                }

                // A null, empty or whitespace Expiry all lead to the no-expiry branch below.
                string strExpiry = string.Empty;
                if(!String.IsNullOrEmpty(nodeVoucher["Expiry"]))
                    strExpiry = nodeVoucher["Expiry"];

                if(!string.IsNullOrWhiteSpace(strExpiry))
                {
                    //Valid expiry - is it in the future - add to ActiveTickets otherwise add to Expired
                    DateTime dtExpiry = strExpiry.ToUTCDateTime().ToUniversalTime();

                    //Voucher has a valid expiry date
                    if(dtExpiry > DateTime.UtcNow)
                    {
                        //check if it's time/day restricted
                        if(nodeVoucher.Tags.ContainsKey("Ticket.Timeout"))
                        {
                            //if a timeout has already been set for today and is in the future - display it
                            //otherwise set another timeout for the next day
                            DateTime dtTimeout = ticket.Tags["Ticket.Timeout"].ToUTCDateTime().ToUniversalTime();

                            // Example: with a timeout tag of 08:00 UTC and the time now 09:00, the
                            // voucher's Expiry is set to 08:00, tagged with the Timeout reason,
                            // saved and returned, even though its stored expiry is later. At 07:00
                            // the same voucher stays active.
                            if(dtTimeout < DateTime.UtcNow)
                            {
                                //need to expire this ready for the next day to start
                                nodeVoucher.Expiry = dtTimeout;
                                nodeVoucher.Activated = DateTime.UtcNow;
                                nodeVoucher.SetTag("Ticket.ExpiryReason", "Timeout");
                                //update the backend storage with timeout status change
                                nodeStore.Update(nodeVoucher);
                                app.ListExpiredVouchers.Add(nodeVoucher);
                                //add to archive queue
                                listTimedOutVouchersToExpire.Add(nodeVoucher);
                            }
                            else
                            {
                                app.ListActiveVouchers.Add(nodeVoucher);
                            }
                        }
                        else
                        {
                            //not timedout - but still valid, add it
                            app.ListActiveVouchers.Add(nodeVoucher);
                        }
                    }
                    else if(dtExpiry < DateTime.UtcNow)
                    {
                        app.ListExpiredVouchers.Add(nodeVoucher);
                    }
                }
                else
                {
                    //Valid expiry doesn't exist
                    //check if it's time/day restricted
                    if(nodeVoucher.Tags.ContainsKey("Ticket.Timeout"))
                    {
                        //if a timeout has already been set for today and is in the future - display it
                        //otherwise set another timeout for the next day
                        DateTime dtTimeout = ticket.Tags["Ticket.Timeout"].ToUTCDateTime().ToUniversalTime();

                        // Same timeout handling as above. A voucher with no expiry and no passed
                        // timeout counts as available, not active.
                        if(dtTimeout < DateTime.UtcNow)
                        {
                            //need to expire this ready for the next day to start
                            nodeVoucher.Expiry = dtTimeout;
                            nodeVoucher.Activated = DateTime.UtcNow;
                            nodeVoucher.SetTag("Ticket.ExpiryReason", "Timeout");
                            //update the backend storage with timeout status change
                            nodeStore.Update(nodeVoucher);
                            app.ListExpiredVouchers.Add(nodeVoucher);
                            //add to archive queue
                            listTimedOutVouchersToExpire.Add(nodeVoucher);
                        }
                        else
                        {
                            app.ListAvailableVouchers.Add(nodeVoucher);
                        }
                    }
                    else
                    {
                        app.ListAvailableVouchers.Add(nodeVoucher);
                    }
                }
            });

            return listTimedOutVouchersToExpire;
        }

        /// <summary>
        /// Gets the voucher status.
        /// </summary>
        /// <returns>The voucher status.</returns>
        /// <param name="node">Voucher node.</param>
        public static VoucherStatus GetVoucherStatus(INode node, CoreApplication app)
        {
            // The as cast yields null both for a null node and for a non-voucher, so both return
            // invalid before any tag is read.
            if(node as Node.Voucher == null)
            {
                //node not a Voucher
                return VoucherStatus.invalid;
            }

            var voucher = (Node.Voucher)node;

            // A voucher without tags returns none without being validated, so its display time is
            // not recorded.
            if(voucher.Tags == null)
            {
                return VoucherStatus.none;
            }

            // Validation has side effects here too: a passing voucher gets its LastDisplayed and
            // its TicketsLastDisplayed entry set to now, and a failing one is added to
            // ListExpiredVouchers.
            if(!ValidateVoucher(voucher, app))
            {
                return VoucherStatus.invalid;
            }

            //check if it is a timeout voucher
            //voucher count as expired when timout happen
            if(IsTimedOutVoucherExpired(voucher))
            {
                return VoucherStatus.expired;
            }

            // Order matters. The timeout test runs first, so a voucher with no Expiry and a passed
            // timeout is expired, not available. With no Expiry and no passed timeout it is
            // available, and the expiry test below is never reached.
            if(IsNoTimedOutVoucherAvailable(voucher))
            {
                return VoucherStatus.available;
            }

            // Reached only with a non-blank Expiry: an expiry at or before now gives expired, and
            // a later one gives active.
            if(IsVoucherExpired(voucher))
            {
                return VoucherStatus.expired;
            }

            return VoucherStatus.active;
        }

        /// <summary>
        /// True once the current UTC time reaches the Ticket.Timeout tag, equality included; false
        /// when the tag is absent.
        /// </summary>
        private static bool IsTimedOutVoucherExpired(INode voucherNode)
        {
            if(voucherNode.Tags.ContainsKey("Ticket.Timeout"))
            {
                DateTime timeout = voucherNode.Tags["Ticket.Timeout"].ToUTCDateTime().ToUniversalTime();
                return timeout <= DateTime.UtcNow;
            }
            else
            {
                return false;
            }
        }

        private static bool IsVoucherExpired(INode voucherNode)
        {
            string expiry = string.IsNullOrEmpty(voucherNode["Expiry"])? string.Empty : voucherNode["Expiry"];
            if(!string.IsNullOrWhiteSpace(expiry))
            {
                DateTime dtExpiry = expiry.ToUTCDateTime().ToUniversalTime();
                return dtExpiry <= DateTime.UtcNow;
            }

            return false;
        }

        /// <summary>
        /// Looks only at Expiry and never at Ticket.Timeout: true when Expiry is null, empty or
        /// whitespace.
        /// </summary>
        private static bool IsNoTimedOutVoucherAvailable(INode voucherNode)
        {
            //if no expiry exists the voucher is available
            string expiry = string.IsNullOrEmpty(voucherNode["Expiry"])? string.Empty : voucherNode["Expiry"];
            if(string.IsNullOrWhiteSpace(expiry))
            {
                return true; //if expiry is null
            }
            else
            {
                return false;
            }
        }

    }
}
