# Тексты плагина SmartGuard, по-русски
btn-pairing-code = { $plugin }: код подключения
alert-pairing-none = Сервер SmartGuard ещё не ответил. Проверьте соединение и попробуйте снова.
alert-pairing-code = Этот терминал ещё не подключён. Введите код подключения { $code } в SmartGuard.
alert-pairing-well = Этот терминал подключён к SmartGuard.
notification-wait-approve = { $plugin }: ожидаем подтверждения администратора…
alert-operation-cancelled-by-timeout = Операция отменена: администратор не ответил вовремя.
alert-operation-cancelled-by-admin = Операция отменена администратором.
prompt-storno-pin = Введите свой PIN, чтобы сторнировать заказ.

# Сообщения в Telegram о событиях заказов
tg-message-BeforeDeletePrintedItems = Удаление напечатанной позиции
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Пользователь: { $user }
    Стол { $table }, заказ { $order }
    Позиция: { $itemName } × { $itemAmount }, сумма { $itemSum }
    Тип удаления: { $removalType }
    Комментарий: { $comment }
tg-message-BeforeDeleteOrder = Удаление заказа
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Пользователь: { $user }
    Стол { $table }, заказ { $order }
    Сумма: { $resultSum } (полная: { $fullSum })
tg-message-OrderBillCancelled = Отмена счёта
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Пользователь: { $user }
    Стол { $table }, заказ { $order }
    Сумма: { $resultSum } (полная: { $fullSum })
tg-message-OrderStorned = Сторно заказа
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Пользователь: { $user }
    Стол { $table }, заказ { $order }
    Сумма: { $resultSum } (полная: { $fullSum })
