<?php
// Stand-in for the organisation's portal API (stubs/portal/api.php): registers signatures by the
// protocol that Program.SignAndRegisterPdf speaks. Not the real portal.
require __DIR__ . '/store.php';
header('Content-Type: application/json; charset=utf-8');

function refuse($status, $error) {
    http_response_code($status);
    echo json_encode(array('ok' => false, 'error' => $error));
    exit;
}

$in = json_decode(file_get_contents('php://input'), true);
if ($_SERVER['REQUEST_METHOD'] !== 'POST' || !is_array($in) || ($in['action'] ?? '') !== 'register_signature')
    refuse(400, 'Requisição inválida: esperado POST com action register_signature.');
if (trim($in['org_token'] ?? '') === '')
    refuse(401, 'Token da organização ausente ou inválido.');
if (!preg_match('/^[0-9a-f]{64}$/', $in['sha256'] ?? '') || trim($in['signer_name'] ?? '') === '')
    refuse(400, 'Campos obrigatórios ausentes: sha256 e signer_name.');

$fp = fopen(portal_store_path(), 'c+');
flock($fp, LOCK_EX);
$all = json_decode(stream_get_contents($fp), true);
if (!is_array($all)) $all = array();
$chars = 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789';
do {
    $code = 'GT-PDF-' . date('Y') . '-';
    for ($i = 0; $i < 6; $i++) $code .= $chars[random_int(0, strlen($chars) - 1)];
} while (isset($all[$code]));
$in['verify_code'] = $code;
$all[$code] = $in;
ftruncate($fp, 0);
rewind($fp);
fwrite($fp, json_encode($all, JSON_UNESCAPED_UNICODE | JSON_PRETTY_PRINT));
flock($fp, LOCK_UN);
fclose($fp);

echo json_encode(array('ok' => true, 'verify_code' => $code));
