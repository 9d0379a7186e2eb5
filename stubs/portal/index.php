<?php
// Stand-in for the organisation's portal pages (stubs/portal/index.php): the verify page for a code
// or a SHA-256. The web studio itself is not part of this replacement.
require __DIR__ . '/store.php';
header('Content-Type: text/html; charset=utf-8');
function h($s) { return htmlspecialchars((string)$s, ENT_QUOTES, 'UTF-8'); }

if (!isset($_GET['verify'])) {
    echo '<!doctype html><title>Portal</title><p>O estúdio web não faz parte deste substituto do portal; use <code>?verify=&lt;código ou SHA-256&gt;</code>.</p>';
    exit;
}

$key = trim($_GET['verify']);
$found = array();
foreach (portal_load() as $reg) {
    if (strcasecmp($reg['verify_code'], $key) === 0 || strcasecmp($reg['sha256'] ?? '', $key) === 0) $found[] = $reg;
}
if (!$found) {
    http_response_code(404);
    echo '<!doctype html><title>Não registrado</title><h1>Documento não registrado</h1><p>Nenhuma assinatura corresponde a ' . h($key) . '.</p>';
    exit;
}
echo '<!doctype html><title>Verificação</title><h1>Assinaturas registradas</h1>';
foreach ($found as $r) {
    echo '<table border="1" cellpadding="4">';
    foreach (array('Documento' => 'filename', 'SHA-256' => 'sha256', 'Signatário' => 'signer_name', 'CPF/CNPJ' => 'signer_tax_id',
                   'Certificado' => 'cert_subject', 'Emissor' => 'cert_issuer', 'Tipo' => 'signature_type', 'Data' => 'signed_at',
                   'Código' => 'verify_code') as $label => $field)
        echo '<tr><th>' . h($label) . '</th><td>' . h($r[$field] ?? '') . '</td></tr>';
    echo '</table>';
}
