# SmartGuard plug-in texts, English
btn-pairing-code = { $plugin }: pairing code
alert-pairing-none = No answer from the SmartGuard server yet. Check the connection and try again.
alert-pairing-code = This terminal is not paired yet. Enter the pairing code { $code } in SmartGuard.
alert-pairing-well = This terminal is paired with SmartGuard.
notification-wait-approve = { $plugin }: waiting for the administrator's approval…
alert-operation-cancelled-by-timeout = The operation is cancelled: the administrator did not answer in time.
alert-operation-cancelled-by-admin = The operation is cancelled by the administrator.
prompt-storno-pin = Enter your PIN to storno the order.

# Telegram messages of the order events
tg-message-BeforeDeletePrintedItems = Deleting a printed item
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    User: { $user }
    Table { $table }, order { $order }
    Item: { $itemName } × { $itemAmount }, sum { $itemSum }
    Removal type: { $removalType }
    Comment: { $comment }
tg-message-BeforeDeleteOrder = Deleting an order
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    User: { $user }
    Table { $table }, order { $order }
    Sum: { $resultSum } (full: { $fullSum })
tg-message-OrderBillCancelled = Cancelling a bill
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    User: { $user }
    Table { $table }, order { $order }
    Sum: { $resultSum } (full: { $fullSum })
tg-message-OrderStorned = Storno of an order
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    User: { $user }
    Table { $table }, order { $order }
    Sum: { $resultSum } (full: { $fullSum })
