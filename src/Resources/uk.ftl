# Тексти плагіна SmartGuard, українською
btn-pairing-code = { $plugin }: код підключення
alert-pairing-none = Сервер SmartGuard ще не відповів. Перевірте з'єднання і спробуйте ще раз.
alert-pairing-code = Цей термінал ще не підключено. Введіть код підключення { $code } у SmartGuard.
alert-pairing-well = Цей термінал підключено до SmartGuard.
notification-wait-approve = { $plugin }: очікуємо на підтвердження адміністратора…
alert-operation-cancelled-by-timeout = Операцію скасовано: адміністратор не відповів вчасно.
alert-operation-cancelled-by-admin = Операцію скасовано адміністратором.
prompt-storno-pin = Введіть свій PIN, щоб сторнувати замовлення.

# Повідомлення в Telegram про події замовлень
tg-message-BeforeDeletePrintedItems = Видалення надрукованої позиції
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Користувач: { $user }
    Стіл { $table }, замовлення { $order }
    Позиція: { $itemName } × { $itemAmount }, сума { $itemSum }
    Тип видалення: { $removalType }
    Коментар: { $comment }
tg-message-BeforeDeleteOrder = Видалення замовлення
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Користувач: { $user }
    Стіл { $table }, замовлення { $order }
    Сума: { $resultSum } (повна: { $fullSum })
tg-message-OrderBillCancelled = Скасування рахунку
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Користувач: { $user }
    Стіл { $table }, замовлення { $order }
    Сума: { $resultSum } (повна: { $fullSum })
tg-message-OrderStorned = Сторнування замовлення
    { $companyTitle }, { $terminalsGroup }, { $terminal }
    Користувач: { $user }
    Стіл { $table }, замовлення { $order }
    Сума: { $resultSum } (повна: { $fullSum })
